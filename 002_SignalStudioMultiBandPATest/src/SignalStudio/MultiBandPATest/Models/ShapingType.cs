/*
 * Two shaping choices, Table = 0 and Formular = 1, with no descriptions.
 */
namespace SignalStudio.MultiBandPATest.Models
{
    public enum ShapingType
    {
        Table,
        Formular

    }
}
