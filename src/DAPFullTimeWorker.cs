/*
 * Builds one row of derived variables for a single person and publishes it as the only row of the
 * derived-results reference. The inputs are that person's household attributes and the counts held
 * in the submodel results. PrepareModel must run first, because it resolves the column offsets and
 * the name-to-offset map that PerformDerivedValueCalculations indexes by. Each call replaces
 * derivedData[0] with a fresh array. Using the prior_ fields as state kept between calls, it
 * reports whether the income group or the has-children flag changed since the previous call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModelFramework;
using ModelFramework.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// Per-person derived-value step; the base class supplies DataReferences and the call sequence.
    /// </summary>
    public class DAPFullTimeWorker : DAPNestedSubmodel
    {
        /// <summary>
        /// Output reference; its row length sets the size of the array filled on each call.
        /// </summary>
        private MemoryDataReference<double> derivedResults;
        /// <summary>
        /// Integer results whose entries are looked up by name through srMap.
        /// </summary>
        private MemoryDataReference<int> submodelResults;

        private MemoryDataReference<double> persons;

        /// <summary>
        /// Single-row jagged array reused across calls; only its one row is swapped, and it is
        /// handed to derivedResults as AllData.
        /// </summary>
        private double[][] derivedData = new double[1][];

        /// <summary>
        /// Built in PrepareModel from MapDataOffsets; indexing it with a name it lacks throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<string, int> srMap;

        /// <summary>
        /// -1 and null mean no call has run yet; the null alone makes the first call report that
        /// calculations are needed.
        /// </summary>
        private int prior_hhinc = -1;
        private bool? prior_houseHasChildren = null;

        public DAPFullTimeWorker(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
        }

        public override void PrepareModel()
        {
            // The base preparation runs before DataReferences is read here.
            base.PrepareModel();
            // The "as" casts yield null on a type mismatch, so a wrong reference type surfaces as
            // a NullReferenceException on the next member access.
            derivedResults = DataReferences["DerivedResults"] as MemoryDataReference<double>;
            submodelResults = DataReferences["SubmodelResults"] as MemoryDataReference<int>;
            srMap = submodelResults.MapDataOffsets();

            persons = DataReferences["Persons"] as MemoryDataReference<double>;
            // Offsets are resolved once here and reused on every calculation call.
            col_persons_hhinc5s = persons.GetDataOffset("hhinc5s");
            col_persons_female = persons.GetDataOffset("female");
            col_persons_hchild1 = persons.GetDataOffset("hchild1");
            col_persons_hchild2 = persons.GetDataOffset("hchild2");
            col_persons_hchild3 = persons.GetDataOffset("hchild3");
            col_persons_age = persons.GetDataOffset("age");

            col_persons_hnwa = persons.GetDataOffset("hnwa");
            col_persons_hsen = persons.GetDataOffset("hsen");
            col_persons_hptw = persons.GetDataOffset("hptw");
            col_persons_hstud = persons.GetDataOffset("hstud");

            col_persons_hadults = persons.GetDataOffset("hadults");
            col_persons_workzoneid = persons.GetDataOffset("workzoneid");
            col_persons_hhzon = persons.GetDataOffset("hhzon");
            col_persons_hchildren = persons.GetDataOffset("hchildren");
        }

        /// <summary>
        /// Column offsets stay -1 until PrepareModel assigns them.
        /// </summary>
        private int col_persons_hhinc5s = -1;
        private int col_persons_hchild3 = -1;
        private int col_persons_age = -1;
        private int col_persons_female = -1;
        private int col_persons_hchild1 = -1;
        private int col_persons_hchild2 = -1;
        private int col_persons_hnwa = -1;
        private int col_persons_hsen = -1;
        private int col_persons_hptw = -1;
        private int col_persons_hstud = -1;
        private int col_persons_hadults = -1;
        private int col_persons_workzoneid = -1;
        private int col_persons_hhzon = -1;
        private int col_persons_hchildren = -1;

        /// <summary>
        /// Reads the first row of the submodel results and persons, fills the derived values by
        /// fixed index, stores them, and returns true when hhinc or the children flag differs from
        /// the previous call.
        /// </summary>
        public override bool PerformDerivedValueCalculations()
        {
            var derivedValuesList = new double[derivedResults.GetRowLength()];
            derivedData[0] = derivedValuesList;

            // Only row 0 of each input is read, so each call covers exactly one person.
            var submodelResultsList = submodelResults.AllData[0] as IList<int>;
            var personsData = persons.AllData[0] as IList;

            int person_female = Convert.ToInt32(personsData[col_persons_female]);

            // Each count is fetched by its "n"-prefixed result name through srMap.
            int C1_SAH = submodelResultsList[srMap["nC1_SAH"]];
            int C2_SAH = submodelResultsList[srMap["nC2_SAH"]];
            int C3_SAH = submodelResultsList[srMap["nC3_SAH"]];
            int C1_NMT = submodelResultsList[srMap["nC1_NMT"]];
            int C2_NMT = submodelResultsList[srMap["nC2_NMT"]];
            int C3_NMT = submodelResultsList[srMap["nC3_NMT"]];
            int C1_Ext = submodelResultsList[srMap["nC1_Ext"]];
            int C2_Ext = submodelResultsList[srMap["nC2_Ext"]];
            int C3_Ext = submodelResultsList[srMap["nC3_Ext"]];
            int C1_OOA = submodelResultsList[srMap["nC1_OOA"]];
            int C2_OOA = submodelResultsList[srMap["nC2_OOA"]];
            int C3_OOA = submodelResultsList[srMap["nC3_OOA"]];

            int NWA_Mandatory = submodelResultsList[srMap["nNWA_Mandatory"]];
            int Sen_Mandatory = submodelResultsList[srMap["nSen_Mandatory"]];
            int PTW_Mandatory = submodelResultsList[srMap["nPTW_Mandatory"]];

            int NWA_SAH = submodelResultsList[srMap["nNWA_SAH"]];
            int Sen_SAH = submodelResultsList[srMap["nSen_SAH"]];
            int PTW_SAH = submodelResultsList[srMap["nPTW_SAH"]];

            int NWA_NMT = submodelResultsList[srMap["nNWA_NMT"]];
            int Sen_NMT = submodelResultsList[srMap["nSen_NMT"]];
            int PTW_NMT = submodelResultsList[srMap["nPTW_NMT"]];

            int NWA_Ext = submodelResultsList[srMap["nNWA_Ext"]];
            int Sen_Ext = submodelResultsList[srMap["nSen_Ext"]];
            int PTW_Ext = submodelResultsList[srMap["nPTW_Ext"]];

            int NWA_OOA = submodelResultsList[srMap["nNWA_OOA"]];
            int Sen_OOA = submodelResultsList[srMap["nSen_OOA"]];
            int PTW_OOA = submodelResultsList[srMap["nPTW_OOA"]];

            int C2_Mandatory = submodelResultsList[srMap["nC2_Mandatory"]];
            int C3_Mandatory = submodelResultsList[srMap["nC3_Mandatory"]];

            int hchild1 = Convert.ToInt32(personsData[col_persons_hchild1]);
            int hchild2 = Convert.ToInt32(personsData[col_persons_hchild2]);

            int hsen = Convert.ToInt32(personsData[col_persons_hsen]);
            int hnwa = Convert.ToInt32(personsData[col_persons_hnwa]);
            int hptw = Convert.ToInt32(personsData[col_persons_hptw]);
            int hstud = Convert.ToInt32(personsData[col_persons_hstud]);

            int hadults = Convert.ToInt32(personsData[col_persons_hstud]);
            int workzoneid = Convert.ToInt32(personsData[col_persons_workzoneid]);
            int hhzon = Convert.ToInt32(personsData[col_persons_hhzon]);
            int hchildren = Convert.ToInt32(personsData[col_persons_hchildren]);

            var hhinc = personsData.GetInt(col_persons_hhinc5s);
            personsData.GetInt(col_persons_hchild2);
            var hchild3 = personsData.GetInt(col_persons_hchild3);

            // True when the female column is 1. Both derivedValuesList[4] and the interactions at
            // 6, 15 and 16 are built on this value.
            var female = personsData.GetInt(col_persons_female) == 1;
            var houseHasChildren = personsData.GetInt(col_persons_hchildren) > 0;

            // Example: if the previous call had hhinc 3 with children and this one has hhinc 3
            // without children, the result is true. The same hhinc and the same flag give false.
            var needsCalculations = prior_hhinc != hhinc ||
                                    !prior_houseHasChildren.HasValue ||
                                    prior_houseHasChildren.Value != houseHasChildren;
            
            // Income indicators: hhinc 1 or 2 gives 1 at index 0, and only hhinc 4 gives 1 at
            // index 1.
            derivedValuesList[0] = hhinc <= 2 ? 1 : 0;
            derivedValuesList[1] = hhinc == 4 ? 1 : 0;
            derivedValuesList[2] = houseHasChildren ? 1 : 0;

            // 1 when the home zone equals the work zone.
            derivedValuesList[3] = personsData.GetInt(col_persons_hhzon) == personsData.GetInt(col_persons_workzoneid) ? 1 : 0;
            derivedValuesList[4] = female ? 1 : 0;
            // 1 only for age strictly above 6, so age 6 gives 0.
            derivedValuesList[5] = personsData.GetInt(col_persons_age) > 6 ? 1 : 0;
            
            derivedValuesList[6] = female && houseHasChildren ? 1 : 0;

            // Flags are set when a sum of counts is positive. For example, PTW 0, NWA 1 and Sen 0
            // mandatory gives 1.
            derivedValuesList[7] = PTW_Mandatory + NWA_Mandatory + Sen_Mandatory > 0 ? 1 : 0;
            derivedValuesList[8] = C2_NMT + C3_NMT > 0 ? 1 : 0;
            derivedValuesList[9] = C2_Mandatory + C3_Mandatory > 0 ? 1 : 0;
            // True when any of the PTW, NWA or Sen stay-at-home counts is positive.
            var isStudent = PTW_SAH + NWA_SAH + Sen_SAH > 0;
            // Example: PTW_SAH 1 with C2_SAH 0 and C3_SAH 2 gives 1, while PTW_SAH 1 with both C
            // counts at 0 gives 0.
            derivedValuesList[10] = isStudent && C2_SAH + C3_SAH > 0 ? 1 : 0;
            // Indexes 11 and 12 hold raw counts rather than 0/1 flags.
            derivedValuesList[11] = C2_SAH;
            derivedValuesList[12] = C2_NMT;

            derivedValuesList[13] = C2_NMT > 0 ? 1 : 0;
            derivedValuesList[14] = C2_Mandatory + C3_Mandatory > 0 ? 1 : 0;
            derivedValuesList[15] = female && C2_NMT > 0 ? 1 : 0;
            derivedValuesList[16] = female && C2_Mandatory + C3_Mandatory > 0 ? 1 : 0;
            derivedValuesList[17] = C2_SAH + C3_SAH > 0 ? 1 : 0;
            derivedValuesList[18] = isStudent ? 1 : 0;

            derivedValuesList[19] = (PTW_Ext + NWA_Ext + Sen_Ext > 0) ? 1 : 0;

            derivedValuesList[20] = (C2_Ext + C3_Ext > 0) ? 1 : 0;

            derivedData[0] = derivedValuesList;

            // Assigning the whole array publishes this call's row to the output reference.
            derivedResults.AllData = derivedData;
            // The prior values are updated only after the comparison, so the next call compares
            // against this call's inputs.
            prior_houseHasChildren = houseHasChildren;
            prior_hhinc = hhinc;
            return needsCalculations;
        }
    }
}
