/*
 * Collects one record per location choice (home zone, chosen zone, optional primary activity zone
 * and distance) and later writes a text summary of them. Both AddStat overloads route through
 * DoAddStat, and the four-argument form then stamps the activity zone on the returned record.
 * WriteSummary makes one pass over the bag, tallying whole-mile distance bins, per-zone choice
 * counts and zone matches. It then writes the headline block to the console and the output,
 * follows with the bins and zone counts, and finishes with SaveData.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using ModelFramework;

namespace ModelComponent
{
   public class LocationChoiceSummary
    {
        public int Count { get { return list.Count; } }
        /// <summary>
        /// Records are kept in a ConcurrentBag, whose enumeration order is not the insertion order;
        /// the report does not depend on that order because both tallies go into sorted
        /// dictionaries.
        /// </summary>
        private ConcurrentBag<LocationChoiceStat> list;
        // These variables were put in as an expedient to allow the diplay max and min
        // avaialble dest zones here so that the code that creates the output string
        // would not run into an index-out-of-bounds exception.
        // A better approach would be to do what the are.out file did, and create a dynamically sized array
        // on the fly as the max or min values encountered warranted resizing this "dictionary-like" data structure
        private int firstDestZone = int.MaxValue;
        private int lastDestZone = int.MinValue;

         public LocationChoiceSummary()
        {
            list = new ConcurrentBag<LocationChoiceStat>();
        }
        public void AddStat(int homeZone, int chosenZone, double distance)
        {
            DoAddStat(homeZone, chosenZone, distance);
        }
        /// <summary>
        /// Widens the running min/max of chosen zones, fills a new record and adds it to the bag.
        /// The record is returned so the four-argument AddStat can set ActivityZone on the same
        /// object afterwards.
        /// </summary>
        private LocationChoiceStat DoAddStat(int homeZone, int chosenZone, double distance)
        {
            var stat = new LocationChoiceStat();
            if (chosenZone < firstDestZone)
                firstDestZone = chosenZone;
            if (chosenZone > lastDestZone)
                lastDestZone = chosenZone;
            stat.HomeZone = homeZone;
            stat.ChosenZone = chosenZone;
            stat.Distance = distance;
            list.Add(stat);
            return stat;
        }
        public void AddStat(int homeZone, int primaryActivityZone, int chosenZone, double distance)
        {
            var stat = DoAddStat(homeZone, chosenZone, distance);
            stat.ActivityZone = primaryActivityZone;
        }

        public void WriteSummary(IOutputDataReference output)
        {
            int n = 0;
            int same = 0;
            int sameActivity = 0;
            int sameBoth = 0;
            var sdd = new SortedDictionary<int, int>();
            double totalDist = 0.0;
            var chosenZoneDict = new SortedDictionary<int, int>();
            n = list.Count;
            {
                foreach (var stat in list)
                {
                    // Floor puts each distance in a whole-mile bin: 2.7 goes to bin 2, which the
                    // report prints as the "3 mile bin" because it writes k + 1.
                    int distBin = (int)(Math.Floor(stat.Distance));
                    if (!sdd.ContainsKey(distBin))
                    {
                        sdd[distBin] = 1;
                    }
                    else
                    {
                        sdd[distBin]++;
                    }

                    if (!chosenZoneDict.ContainsKey(stat.ChosenZone))
                    {
                        chosenZoneDict[stat.ChosenZone] = 1;
                    }
                    else
                    {
                        chosenZoneDict[stat.ChosenZone]++;
                    }

                    // SameBaseZone counts records where home equals chosen; BothSame further
                    // requires the activity zone to equal the home zone as well.
                    if (stat.HomeZone == stat.ChosenZone)
                    {
                        same++;
                        if (stat.HomeZone == stat.ActivityZone)
                        {
                            sameBoth++;
                        }
                    }
                    // Records from the three-argument AddStat keep ActivityZone at -1, so they add
                    // to this count only if the chosen zone is itself -1.
                    if (stat.ActivityZone == stat.ChosenZone)
                    {
                        sameActivity++;
                    }
                    totalDist += stat.Distance;
                }
            }

            // With an empty bag n is 0, and 0.0 / 0 gives NaN, which is then printed as the
            // average.
            totalDist /= n;
            string s = string.Format("{0} processed; \n  Avg Dist={1:F3}\n  SameBaseZone={2}\n", n, totalDist, same);
            // The activity-zone lines appear only when at least one record's chosen zone matched
            // its activity zone.
            if (sameActivity > 0)
            {
                s += string.Format("  SameActivityZone={0}\n  BothSame={1}\n", sameActivity, sameBoth);
            }
            s += "  Counts (in mile bins)\n";
            Console.WriteLine(s);
            output.AddData(s);

            foreach (int k in sdd.Keys)
            {
                string s2 = string.Format("{0,3:} mile bin: {1}", k + 1, sdd[k]);
                Console.WriteLine(s2);
                output.AddData(s2);
            }

            output.AddData("-----------------------------");
            // Zone counts go only to output, not to the console, in ascending zone order from the
            // sorted dictionary.
            foreach (int k in chosenZoneDict.Keys)
            {
                string s2 = string.Format("Zone {0,4:} chosen count = {1}", k, chosenZoneDict[k]);
                output.AddData(s2);
            }

            output.SaveData();
        }
        private class LocationChoiceStat
        {
            public int HomeZone { get; set; }
            public int ChosenZone { get; set; }
            public int ActivityZone { get; set; }
            public double Distance { get; set; }
            public LocationChoiceStat()
            {
                // -1 marks "no activity zone" for records added without one.
                ActivityZone = -1;
            }
        }
    }

}
