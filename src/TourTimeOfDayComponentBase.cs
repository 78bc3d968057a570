/*
 * Holds the settable configuration of a tour time-of-day component. It keeps constants for
 * arrival, departure and duration, pivot values, congestion shifts, settings for valuing travel
 * time, and three coefficient tables, each paired with a dictionary of int[][] maps keyed by
 * string. It has no behaviour of its own: every member is a plain auto-property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModelFramework;

namespace ModelComponent
{
    /// Needs ModelComponentBase as base: CreateSegmentationReferences is called on it (TourTimeOfDayComponentFactory.cs:48).
    public class TourTimeOfDayComponentBase : ModelComponentBase
    {
        public double[] arrivalConsts { get; set; }
        public double[] departureConsts { get; set; }
        public double[] durationConsts { get; set; }
        public double arrivalPivot { get; set; }
        public double durationPivot { get; set; }
        public double[] congestionShifts { get; set; }
        public double autoTotGenTimeCoeff { get; set; }
        public double[] valueOfTime { get; set; }
        public double outOfVehicleWeight { get; set; }
        public double[][] shiftCoeffs { get; set; }
        public Dictionary<string, int[][]> shiftCoeffMap { get; set; }
        public double[][] tourCoeffs { get; set; }
        public Dictionary<string, int[][]> tourCoeffMap { get; set; }
        public double[][] derivedValueCoeffs { get; set; }
        public Dictionary<string, int[][]> derivedValueCoeffMap { get; set; }
    }
}
