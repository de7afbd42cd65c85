/*
 * Defines the shaping choice between a table and a formula.
 */
using System;

namespace SignalStudio.PATest.Models
{
    #region Using Enum Type
    public enum ShapingType
    {
        Table = 0,
        Formular = 1
    }
    #endregion
}
