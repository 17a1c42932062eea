/*
 * Holds an enum of named plug-in steps, a flags enum Direction whose All combines the Source and
 * Target bits (value 3), and PlugInStep, a struct of public fields.
 */
using System;

namespace CrmToOnline.InformationEntities
{
    public enum CtoPlugInSteps
    {
        CreateClose20,
        UpdateClose20,
        UpdatePhase10,
        UpdatePhase20,
        CreateRecurringAppointment10,
        CreateAppointment20,
        CreatePhase10,
        CreatePhase20
    }

    [Flags]
    public enum Direction
    {
        None = 0,
        Source = 1 << 0,
        Target = 1 << 1,
        All = Source | Target
    }

    public struct PlugInStep
    {
        public Guid Id;
        public string PlugInName;
        public int Stage;
        public string MessageName;
        public string Entity;
    }
}
