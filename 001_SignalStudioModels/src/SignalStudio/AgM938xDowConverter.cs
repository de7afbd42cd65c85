namespace SignalStudio
{
    /// <summary>
    /// External Trigger Start Modes for the AG. M938x available remote trigger
    /// </summary>
    public enum AgM938xTriggerEnum
    {
        /// <summary>
        /// Front panel trigger 1
        /// </summary>
        AgM938xTriggerFrontPanelTrigger1,

        /// <summary>
        /// Front panel trigger 2
        /// </summary>
        AgM938xTriggerFrontPanelTrigger2,

        /// <summary>
        /// Pxi trigger 0
        /// </summary>
        AgM938xTriggerPXITrigger0,

        /// <summary>
        /// Pxi trigger 1
        /// </summary>
        AgM938xTriggerPXITrigger1,

        /// <summary>
        /// Pxi trigger 2
        /// </summary>
        AgM938xTriggerPXITrigger2,

        /// <summary>
        /// Pxi Trigger 3
        /// </summary>
        AgM938xTriggerPXITrigger3,

        /// <summary>
        /// Pxi Trigger 4
        /// </summary>
        AgM938xTriggerPXITrigger4,

        /// <summary>
        /// Pxi Trigger 5
        /// </summary>
        AgM938xTriggerPXITrigger5,

        /// <summary>
        /// Pxi Trigger 6
        /// </summary>
        AgM938xTriggerPXITrigger6,

        /// <summary>
        /// Pxi Trigger 7
        /// </summary>
        AgM938xTriggerPXITrigger7,

        /// <summary>
        /// Pxi auto trigger
        /// </summary>
        AgM938xTriggerPXIAutoTrigger
    }

    /// <summary>
    /// Start Modes for the AG. M938x creation of an measurement run
    /// </summary>
    public enum AgM938xStartEventEnum
    {
        /// <summary>
        /// Immediate The measurement is started immediate.
        /// </summary>
        [System.ComponentModel.Description("Immediate")]
        AgM938xStartEventImmediate,

        /// <summary>
        /// ExternalTrigger The measurement is started by external trigger
        /// </summary>
        [System.ComponentModel.Description("ExternalTrigger")]
        AgM938xStartEventExternalTrigger
    }
}
