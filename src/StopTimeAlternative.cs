using System;
using System.Collections;
using System.Collections.Generic;
using ModelFramework;

namespace ModelComponent
{
    /// <summary>
    /// A stop-time alternative (one period). It has no durable part: its utility is
    /// ASC + transientCoefficients · (values + AltSpecificValues), where the shared values vector
    /// is normally all zeros and StopTimeOfDaySubmodel fills ASC and AltSpecificValues per run.
    /// </summary>
    public class StopTimeAlternative : Alternative
    {
        public StopTimeAlternative(string name, int intrinsicValue, double[] durableValues, double[] transientCoefficients)
            : base(intrinsicValue, 0, new double[0], durableValues, new double[0], transientCoefficients, new RecalculationFlag())
        {
        }
    }
}
