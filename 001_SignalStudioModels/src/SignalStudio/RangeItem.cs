/*
 * Holds a maximum, a minimum and a step value of a struct type.
 */
namespace SignalStudio
{
    public class RangeItem<T>
        where T : struct
    {
        public T Max { get; set; }
        public T Min { get; set; }
        public T Step { get; set; }
    }
}
