/*
 * Turns one person's attributes and counts from earlier submodels into nine 0/1 indicator values
 * for a multinomial choice. PrepareModel resolves the DerivedResults, SubmodelResults and Persons
 * references and their column offsets. PerformDerivedValueCalculations then reads row 0 of each
 * input and writes a new row into DerivedResults. It returns whether the income or child status
 * differs from the previous call.
 */
using System.Collections.Generic;
using ModelFramework;
using ModelFramework.Extensions;
using System.Collections;

namespace ModelComponent
{
    public class DAPNonWorkingAdult : DAPMultinomialSubmodel
    {

        MemoryDataReference<int> submodelResults;
        MemoryDataReference<double> derivedResults;
        MemoryDataReference<double> persons;
        /// <summary>
        /// Filled by PrepareModel so that submodel result columns such as nC2_NMT can be read by
        /// name.
        /// </summary>
        Dictionary<string, int> srMap;

        /// <summary>
        /// This single-row holder is handed to derivedResults.AllData, and each calculation puts a
        /// new array in slot 0.
        /// </summary>
        double[][] derivedData = new double[1][];

        // Persons Data
        int col_persons_hhinc5s = -1;
        int col_persons_age = -1;
        int col_persons_female = -1;
        int col_persons_hchildren = -1;

        /// <summary>
        /// These hold the previous call's values. The null start makes the first call report a
        /// change.
        /// </summary>
        int prior_hhinc = -1;
        bool? prior_houseHasChildren = null;

        public DAPNonWorkingAdult(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase) { }

        public override void PrepareModel()
        {
            base.PrepareModel();
            // grab the data references we need for simulation
            derivedResults = DataReferences["DerivedResults"] as MemoryDataReference<double>;
            submodelResults = DataReferences["SubmodelResults"] as MemoryDataReference<int>;
            persons = DataReferences["Persons"] as MemoryDataReference<double>;
            srMap = submodelResults.MapDataOffsets();

            // determine offsets for hhinc5s, age, female, hchildren using their names in the Persons Data Reference
            col_persons_hhinc5s = persons.GetDataOffset("hhinc5s");
            col_persons_age = persons.GetDataOffset("age");
            col_persons_female = persons.GetDataOffset("female");
            col_persons_hchildren = persons.GetDataOffset("hchildren");
        }

        public override bool PerformDerivedValueCalculations()
        {
            // The row length comes from DerivedResults, and slots 0 to 8 are written, so that row
            // needs at least nine columns.
            double[] currentDerivedResult = new double[derivedResults.GetRowLength()];
            derivedData[0] = currentDerivedResult;
            var currentSubmodelResults = submodelResults.AllData[0] as IList<int>;
            var currentPersons = persons.AllData[0] as IList;

            var nC2_NMT = currentSubmodelResults[srMap["nC2_NMT"]];
            var nC3_NMT = currentSubmodelResults[srMap["nC3_NMT"]];
            var nC2_Mandatory = currentSubmodelResults[srMap["nC2_Mandatory"]];
            var nC3_Mandatory = currentSubmodelResults[srMap["nC3_Mandatory"]];
            var nC2_SAH = currentSubmodelResults[srMap["nC2_SAH"]];

            int hhInc = currentPersons.GetInt(col_persons_hhinc5s);
            bool isFemale = currentPersons.GetInt(col_persons_female) == 1;
            bool hasChildren = (currentPersons.GetInt(col_persons_hchildren) > 0);

            // This is true on the first call, or when income or child presence differs from the
            // last call. For example, a prior hhInc of 3 and a current one of 4 gives true even
            // when children are unchanged.
            bool changeinhh = prior_hhinc != hhInc || !prior_houseHasChildren.HasValue || (prior_houseHasChildren.Value != hasChildren);

            // hhInc 1 or 2 gives slot 0 = 1 and slot 1 = 0. hhInc 4 gives slot 0 = 0 and slot 1 =
            // 1. hhInc 3 leaves both at 0.
            currentDerivedResult[0] = hhInc > 2 ? 0 : 1;                                 //hhinc52
            currentDerivedResult[1] = hhInc == 4 ? 1 : 0;                                //hhinc54
            currentDerivedResult[2] = hasChildren ? 1 : 0;                               // HH has children (hhchild)
            currentDerivedResult[3] = isFemale ? 1 : 0;                                  // personFemale
            currentDerivedResult[4] = currentPersons.GetInt(col_persons_age) > 6 ? 1 : 0;                 // age greater than 35

            // Slots 5, 6 and 8 turn counts into flags. For example, nC2_NMT 0 plus nC3_NMT 2 sums
            // to 2, so slot 5 becomes 1.
            currentDerivedResult[5] = nC2_NMT + nC3_NMT > 0 ? 1 : 0;                     // has children < 12 years old 
            currentDerivedResult[6] = nC2_Mandatory + nC3_Mandatory > 0 ? 1 : 0;         // hh has children attending school (or daycare) (nC2_Mandatory)  
            currentDerivedResult[7] = (isFemale && hasChildren) ? 1 : 0;                 // interaction of isFemale and hasChildren
            currentDerivedResult[8] = nC2_SAH > 0 ? 1 : 0;                               // hh has child between 12 and 17 (nC2_SAH <Derived>)  

            derivedData[0] = currentDerivedResult;
            this.derivedResults.AllData = derivedData;
            // The priors are updated only after the change test, so the next call compares against
            // this call's values.
            prior_houseHasChildren = hasChildren;
            prior_hhinc = hhInc;
            return changeinhh;
        }

    }
}
