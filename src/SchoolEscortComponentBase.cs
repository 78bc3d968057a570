using System.Collections.Generic;
using System.Linq;
using ModelFramework;

namespace ModelComponent
{
    /// <summary>
    /// Adds outbound, inbound and out-in coefficient sets with their maps to the usual logit
    /// configuration, all filled from the JSON.
    /// </summary>
    public class SchoolEscortComponentBase: ModelComponentBase
    {
        #region Serialized properties

        // additional properties specific to SchoolEscortComponentBase
        // The model declares the expected arrangement of coefficients as fields
        // that are merely serialized and deserialized from JSON attributes into
        // some friendlier arrangement to ease component development.

        public double[][] outboundCoeffs { get; set; }

        public Dictionary<string, int[][]> outboundCoeffMap { get; set; }

        public double[][] inboundCoeffs { get; set; }

        public Dictionary<string, int[][]> inboundCoeffMap { get; set; }

        public double[][] outInCoeffs { get; set; }

        public Dictionary<string, int[][]> outInCoeffMap { get; set; }

        /// <summary>
        /// Filled only from JSON; nothing shown here checks their shapes.
        /// </summary>
        public double[][] valueOfTime { get; set; }

        public double[] outOfVehicleWeight { get; set; }


        #endregion


    }
}
