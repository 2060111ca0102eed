/*
 * Carries progress-bar values and a message to PreProcess handlers, plus a cancel flag.
 */
namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    using System;

    public class DelineationEventInfo
    {
        /// <summary>
        /// Any progress value may be left null.
        /// </summary>
        public Nullable<int> ProgressBar_MaxValue { get; set; }
        public Nullable<int> ProgressBar_Value { get; set; }
        public Nullable<int> ProgressBar_IncrementValue { get; set; }
        public string ProgressBar_Message { get; set; }
        public bool cancelOperation;

    }
}
