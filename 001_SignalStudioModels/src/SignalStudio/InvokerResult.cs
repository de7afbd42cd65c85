/*
 * Holds the outcome of an invocation: success flag, returned object and text.
 */
namespace SignalStudio
{
  public class InvokerResult
  {
    public bool Sucess { get; set; }
    public object ReturnValue { get; set; }
    public string ReturnText { get; set; }
  }
}
