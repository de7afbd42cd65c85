namespace SignalStudio.MultiBandPATest.Models
{
    public delegate void PropertySpecEventHandler(object sender, PropertySpecEventArgs e);
}
