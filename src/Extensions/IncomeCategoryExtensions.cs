using System;
using System.Collections.Generic;
using System.Linq;

namespace ModelComponent.Extensions {
	/// <summary>
	/// IncomeCategory is used as bit flags. A combined category such as Inc12 has the bits of each
	/// base category.
	/// </summary>
	public static class IncomeCategoryExtensions{
		public static bool ContainsIncome(this IncomeCategory inc, IncomeCategory testInc){
			// True when at least one bit is shared. For example, Inc12 contains Inc2, and Inc1
			// does not contain Inc45.
			return (inc & testInc) > 0;
		}

		/// <summary>
		/// Test if IncCat is a subset of testIncCat (union)
		/// </summary>
		/// <param name="inc"></param>
		/// <param name="testInc"></param>
		/// <returns></returns>
		public static bool IncomeSubset(this IncomeCategory inc, IncomeCategory testInc){
			// This needs both a shared bit and a numeric value no larger than testInc. With flags,
			// a smaller value with a shared bit is not always a true subset.
			return inc <= testInc & (inc & testInc) > 0;
		}

		/// <summary>
		/// Returns an IncomeCategory equivalent to that with any combined categories only.
		/// E.g. Inc12 return Inc12, Inc1 returns Inc1, Inc2345 returns Inc2345, etc.
		/// </summary>
		/// <param name="inc"></param>
		/// <returns></returns>
		public static IncomeCategory GetSimpleCategory(this IncomeCategory inc) {
			// Keeps only the Inc1 to Inc5 bits and drops any other flag bits.
			return inc & IncomeCategoryExtensions.GetIncomeCategoryMask();
		}

		public static List<IncomeCategory> GetBaseIncomeCategoriesForIncomeCategory(this IncomeCategory incCat) {
			List<IncomeCategory> lic = new List<IncomeCategory>();
			if (incCat == IncomeCategory.All) {
				lic.Add(IncomeCategory.Inc1);
				lic.Add(IncomeCategory.Inc2);
				lic.Add(IncomeCategory.Inc3);
				lic.Add(IncomeCategory.Inc4);
				lic.Add(IncomeCategory.Inc5);
			} else if (incCat == IncomeCategory.Inc12) {
				lic.Add(IncomeCategory.Inc1);
				lic.Add(IncomeCategory.Inc2);
			} else if (incCat == IncomeCategory.Inc45) {
				lic.Add(IncomeCategory.Inc4);
				lic.Add(IncomeCategory.Inc5);
			} else if (incCat == IncomeCategory.Inc345) {
				lic.Add(IncomeCategory.Inc3);
				lic.Add(IncomeCategory.Inc4);
				lic.Add(IncomeCategory.Inc5);
			} else if (incCat == IncomeCategory.Inc2345) {
				lic.Add(IncomeCategory.Inc2);
				lic.Add(IncomeCategory.Inc3);
				lic.Add(IncomeCategory.Inc4);
				lic.Add(IncomeCategory.Inc5);
			} else if (incCat == incCat.GetSimpleCategory()){
				lic.Add(incCat);
			}else{
				// Values with bits outside the mask, or values not listed above, are rejected.
				throw new ArgumentException(String.Format("GetBaseIncomeCategoriesForIncomeCategory: Income Category {0} is not recognized",incCat));
			}
			return lic;
		}

		/// <summary>
		/// Returns the IncomeCategory equivalent of the bit mask selecting all of the flags that
		/// contain Inc1-5
		/// </summary>
		/// <returns></returns>
		public static IncomeCategory GetIncomeCategoryMask() {
			return IncomeCategory.Inc1 | IncomeCategory.Inc2 | IncomeCategory.Inc3 | IncomeCategory.Inc4 | IncomeCategory.Inc5;
		}
	}
}
