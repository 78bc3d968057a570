/*
 * Extension helpers treat OutingPurposes as a bit set: most tests AND a purpose with a flag group
 * and check for any overlap, while IsCompoundPurpose and PurposeSubset also compare raw numeric
 * values, so they depend on how the enum values are ordered. GetStopPurposeMask defines the single
 * stop purposes, GetSimplePurpose uses it to strip other bits, and GetBaseOutingPurposesForPurpose
 * builds on both to expand a purpose into the list of base purposes it stands for.
 */
namespace ModelComponent.Extensions
{
    using System.Collections.Generic;

    public static class OutingPurposesExtensions
    {
        public static bool IsMandatoryPurpose(this OutingPurposes purpose)
        {
            return (purpose & OutingPurposes.Mandatory) != 0;
        }

        public static bool IsUniversityPurpose(this OutingPurposes purpose)
        {
            return (purpose & OutingPurposes.University) > 0;
        }
  
        public static bool IsFullyJointPurpose(this OutingPurposes purpose)
        {
            return (purpose & OutingPurposes.FullyJointNMT) > 0;
        }

        public static bool IsWorkBasedPurpose(this OutingPurposes purpose)
        {
            return (purpose & OutingPurposes.WorkBased) > 0;
        }

        public static bool IsEscort(this OutingPurposes purpose)
        {
            return (purpose & OutingPurposes.Escort) > 0;
        }

        public static bool IsIndNonMndPurpose(this OutingPurposes purpose)
        {
            return (purpose & OutingPurposes.IndNonMnd) > 0;
        }

        public static bool IsCompoundPurpose(this OutingPurposes purpose)
        {
            // Numeric comparison, not a bit test: any value at or above Escort's numeric value
            // counts as compound, whatever bits it holds.
            return purpose >= OutingPurposes.Escort;

        }

        public static OutingPurposes RemovePurpose(this OutingPurposes purpose, OutingPurposes removed)
        {
            // Clears every bit of removed; bits of removed that are not set in purpose leave it
            // unchanged.
            return purpose & ~removed;
        }

        public static bool IsWorkPurpose(this OutingPurposes purpose)
        {
            return (purpose & OutingPurposes.Work) > 0;
        }

        public static bool ContainsPurpose(this OutingPurposes purpose, OutingPurposes testPurpose)
        {
            return (purpose & testPurpose) > 0;
        }

        public static bool PurposeSubset(this OutingPurposes purpose, OutingPurposes testPurpose)
        {
            // Needs both a numeric bound and at least one shared bit; with plain numbers, 2
            // against 5 passes the bound but fails the overlap test, since 2 & 5 is 0.
            return (purpose <= testPurpose) && ((purpose & testPurpose) > 0);
        }   
        
        public static OutingPurposes GetSimplePurpose(this OutingPurposes purpose)
        {
            return purpose & OutingPurposesExtensions.GetStopPurposeMask();
        }

        public static List<OutingPurposes> GetBaseOutingPurposesForPurpose(this OutingPurposes purpose)
        {
            List<OutingPurposes> purposes = new List<OutingPurposes>();
            // A purpose made only of mask bits, zero included, comes back as a one-item list of
            // itself.
            if (purpose.GetSimplePurpose() == purpose)
            {
                purposes.Add(purpose);
                return purposes;
            }
            // SchoolEscort, All and NonWork are matched by exact value; any other combination
            // reaches the else branch, which keeps only its mask bits.
            if (purpose == OutingPurposes.SchoolEscort)
            {
                purposes.Add(OutingPurposes.SchoolEscort);
            }
            else if (purpose == OutingPurposes.All)
            {
                purposes.Add(OutingPurposes.School);
                purposes.Add(OutingPurposes.Work);
                purposes.Add(OutingPurposes.University);
                purposes.Add(OutingPurposes.Meal);
                purposes.Add(OutingPurposes.Shop);
                purposes.Add(OutingPurposes.PersonalBusiness);
                purposes.Add(OutingPurposes.SocialRecreation);
                purposes.Add(OutingPurposes.Escort);
                purposes.Add(OutingPurposes.SchoolEscort);
                purposes.Add(OutingPurposes.TourReturn);
            }
            else if (purpose == OutingPurposes.NonWork)
            {
                // Same as the All list without Work.
                purposes.Add(OutingPurposes.School);
                purposes.Add(OutingPurposes.University);
                purposes.Add(OutingPurposes.Meal);
                purposes.Add(OutingPurposes.Shop);
                purposes.Add(OutingPurposes.PersonalBusiness);
                purposes.Add(OutingPurposes.SocialRecreation);
                purposes.Add(OutingPurposes.Escort);
                purposes.Add(OutingPurposes.SchoolEscort);
                purposes.Add(OutingPurposes.TourReturn);
            }
            else
            {
                purposes.Add(purpose.GetSimplePurpose());
            }
            return purposes;
        }

        //Non-atomic and non combined purposes
        public static OutingPurposes GetStopPurposeMask()
        {
            // SchoolEscort, TourReturn and combined values such as All and NonWork are not named
            // here, so GetSimplePurpose drops any of their bits that fall outside these flags.
            return OutingPurposes.School | OutingPurposes.Work | OutingPurposes.University | OutingPurposes.Meal | OutingPurposes.Shop | OutingPurposes.PersonalBusiness | OutingPurposes.SocialRecreation | OutingPurposes.Escort;
        }
    }
}
