/*
 * Builds one row of seven 0/1 indicator values for a child submodel and publishes it as the
 * derived-results data. The row comes from the current person's income band, the person's sex and
 * four counts from earlier submodel results. PrepareModel must run first, because it resolves the
 * data references and column offsets that PerformDerivedValueCalculations reads. The return value
 * reports whether the income band differs from the one seen on the previous call.
 */
using System.Collections.Generic;
using ModelFramework;
using System.Collections;
using ModelFramework.Extensions;

namespace ModelComponent
{
    public class DAPChild3 : DAPMultinomialSubmodel
    {
        #region Column Offsets
        MemoryDataReference<int> submodelResults;
        MemoryDataReference<double> derivedResults;
        MemoryDataReference<double> persons;
        double[][] derivedData = new double[1][];

        private int col_persons_hhinc5s = -1;
        private int col_persons_female = -1;

        private int col_sr_nC2_SAH = -1;
        private int col_sr_nC2_NMT = -1;
        private int col_sr_nC2_Sch = -1;
        private int col_sr_nC2_Ext = -1;

        /// <summary>
        /// Starts at -1, so the first call reports a change unless hhinc5s is itself -1.
        /// </summary>
        private int prior_hhinc = -1;
        #endregion
        
        public DAPChild3(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase) { }

        public override void PrepareModel()
        {
            base.PrepareModel();
            derivedResults = DataReferences["DerivedResults"] as MemoryDataReference<double>;
            submodelResults = DataReferences["SubmodelResults"] as MemoryDataReference<int>;
            persons = DataReferences["Persons"] as MemoryDataReference<double>;
                        
            col_persons_hhinc5s = persons.GetDataOffset("hhinc5s");      
            col_persons_female = persons.GetDataOffset("female");

            col_sr_nC2_SAH = submodelResults.GetDataOffset("nC2_SAH");
            col_sr_nC2_NMT = submodelResults.GetDataOffset("nC2_NMT");
            col_sr_nC2_Sch = submodelResults.GetDataOffset("nC2_Sch");
            col_sr_nC2_Ext = submodelResults.GetDataOffset("nC2_Ext");           
        }

        public override bool PerformDerivedValueCalculations()
        {
            var dataHolder = new double[derivedResults.GetRowLength() ];
            derivedData[0] = dataHolder;
            
            var sr = submodelResults.AllData[0] as IList<int>;
            var p = persons.AllData[0] as IList;

            int hhinc = p.GetInt(col_persons_hhinc5s);
            bool changed = hhinc != prior_hhinc;

            // Set to 1 for income bands of 2 or below and 0 above; for example, band 3 gives 0.
            dataHolder[0] = hhinc > 2 ? 0 : 1;
            // Set only for band 4, so band 5 gives 0 here and also 0 at index 0.
            dataHolder[1] = hhinc == 4 ? 1 : 0;
            // Each of these flags is 1 when the count is positive; a count of 2 gives 1 and a
            // count of 0 gives 0.
            dataHolder[2] = sr[col_sr_nC2_SAH] > 0 ? 1 : 0;
            dataHolder[3] = sr[col_sr_nC2_NMT] > 0 ? 1 : 0;
            dataHolder[4] = sr[col_sr_nC2_Sch] > 0 ? 1 : 0;
            dataHolder[5] = sr[col_sr_nC2_Ext] > 0 ? 1 : 0;

            // Set to 1 for any value other than 1 in the female column, including 0.
            dataHolder[6] = p.GetInt(col_persons_female) == 1 ? 0 : 1;

            
            derivedData[0] = dataHolder;
            derivedResults.AllData = derivedData;

            prior_hhinc = hhinc;
            return changed;
        }
    }
}
