using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModelFramework;
using ModelFramework.Extensions;
using ModelComponent.Extensions;
using Newtonsoft.Json;

namespace ModelComponent
{
	public class StopGenerationWorkBased : StopGeneration
	{
		public IDataReference WorkBasedTours { get; set; }

		protected MemoryDataReference<int> workBasedSubtourMemRef { get; set; }
		protected Dictionary<String, int> workBasedSubtourOffsetmap { get; set; }

		int tourOriginZoneIdIdx;
		int tourParentArrivalIdx;
		int tourParentDepartureIdx;
		int tourParentModeIdx;

		public StopGenerationWorkBased(IMonteCarlo monteCarlo, MultiModelComponentBase mmcBase) : base(monteCarlo, mmcBase)
		{

		}

		public override int Run()
		{
			DbfDataReference workBasedToursDbf = WorkBasedTours as DbfDataReference;

			SetUpCommonReferences();
			InitializeCommonColumnIndexes();

			tourPersonIdIdx = WorkBasedTours.GetDataOffset("personId");
			tourHhIdIdx = WorkBasedTours.GetDataOffset("hhId");
			tourTourIdIdx = WorkBasedTours.GetDataOffset("persTourId");
			tourPurpIdx = WorkBasedTours.GetDataOffset("tourPurp");
			tourArrivalIdx = WorkBasedTours.GetDataOffset("arrival");
			tourDepartureIdx = WorkBasedTours.GetDataOffset("departure");
			tourZoneIdx = WorkBasedTours.GetDataOffset("homeZoneId");
			tourDestZoneIdx = WorkBasedTours.GetDataOffset("destZoneId");
			tourOriginZoneIdIdx = WorkBasedTours.GetDataOffset("origZoneId");

			tourParentArrivalIdx = WorkBasedTours.GetDataOffset("parArrive"); // arrival time of the person's first tour
			tourParentDepartureIdx = WorkBasedTours.GetDataOffset("parDepart"); // // departure time of the person's first tour
			tourParentModeIdx = WorkBasedTours.GetDataOffset("parentMode");

			// Memory references are set up from the first submodel only, so all submodels are
			// expected to share the same input layout.
			StopGenerationSubmodel firstSubmodel = ModelComponents.Values.First() as StopGenerationSubmodel;
			SetUpMemReferences(firstSubmodel);

			workBasedSubtourMemRef = firstSubmodel.WorkBasedSubtour as MemoryDataReference<Int32>;
			workBasedSubtourOffsetmap = workBasedSubtourMemRef.MapDataOffsets();
			// One row is enough: the subtour inputs are rewritten for each tour before a model
			// run.
			workBasedSubtourMemRef.AllocateDataRows(1);
			
			Dictionary<OutingPurposes, double> workBasedWeights = new Dictionary<OutingPurposes, double>(7);
			StopGenerationEscortSubmodel escortSubmodel;
			// Map out weights and submodels by WorkBased purpose,
			Dictionary<OutingPurposes, StopGenerationSubmodel[]> submodelsByPurpose = MapSubmodelsAndWeights(ModelComponents, Parameters["OutOfVehicleWeights"] as IEnumerable, workBasedWeights, out escortSubmodel);
			
			// Prepare each available model
			foreach (StopGenerationSubmodel[] submodelPerPeriod in submodelsByPurpose.Values)
			{
				// Every purpose maps to a pair of submodels: index 0 for the first half of the
				// subtour, index 1 for the second.
				submodelPerPeriod[0].PrepareModel();
				submodelPerPeriod[1].PrepareModel();
			}

			int householdHhIdIdx = HouseholdBaseData.GetDataOffset("hhid");
			int personHhIdIdx = PersonBaseData.GetDataOffset("hhid");
			int householdHhZoneIdx = HouseholdBaseData.GetDataOffset("hhzon");
			int personHomeZoneIdx = PersonBaseData.GetDataOffset("homeZoneId");

			// All four chunkers are keyed by home zone so household, person, car and tour rows can
			// be fetched zone by zone in step.
			using (DbfDataChunker householdChunker = new DbfDataChunker(HouseholdBaseRef, householdHhZoneIdx))
			using (DbfDataChunker personChunker = new DbfDataChunker(PersonBaseRef, personHomeZoneIdx))
			using (DbfDataChunker carChunker = new DbfDataChunker(CarsRef, CarsRef.GetDataOffset("hhzon")))
			using (DbfDataChunker tourChunker = new DbfDataChunker(workBasedToursDbf, tourZoneIdx))
			{
				HouseholdDataUtility householdDataUtil = new HouseholdDataUtility(householdChunker, personChunker, householdHhIdIdx, personHhIdIdx, householdHhZoneIdx, personHomeZoneIdx);
				List<IList> referenceHousehold = null;
				int? zone = null;

				Dictionary<IList, int> workBasedLapSizes = new Dictionary<IList, int>();
				Dictionary<IList, int> escortBasedLapSizes = new Dictionary<IList, int>();

				householdDataUtil.InitializeComparer(personHhinc5sIdx, personHhIdIdx);

				while (householdDataUtil.GetHouseholdDataForNextZone(ref referenceHousehold, ref zone))
				{
					List<IList> carsForZone = carChunker.GetMatchingChunk(zone.Value);
					List<IList> tourDataForZone = tourChunker.GetMatchingChunk(zone.Value);

					// Zone ids are 1-based; the zone list is indexed from 0.

					foreach (IList household in referenceHousehold)
					{
						Int32 hhId = household.GetInt(hhIdIdx);
						Int32 hhinc5s = household.GetInt(hhinc5sIdx);

						// Get the relevant persons and filter out the tours list (we're going to iterate over that a bunch of times, might as well make it no-work tour specific)
						// We will iterate over persons with tours in order - tours. Inside of this we iterate over personxhouseholdxzone before moving on to the next household
						var hhPersons = householdDataUtil.GetPersonsForHousehold(hhinc5s, hhId);
						var householdTours = tourDataForZone.FindAll(x => x.GetInt(tourHhIdIdx) == hhId);

						SetUpHouseholdVariables(householdMemRef, householdOffsetsMap, carsForZone, household, hhId, hhinc5s);

						// Iterate over the persons
						foreach (IList person in hhPersons)
						{
							Int32 personId = person.GetInt(personIdIdx);
							PersonType personType = (PersonType)person[personTypeIdx];
							List<IList> personTours = householdTours.FindAll(x => x.GetInt(tourPersonIdIdx) == personId);

							// Tours are handled in order of arrival time so each person's tours
							// run in a consistent sequence.
							personTours.Sort((x, y) => x.GetDouble(tourArrivalIdx).CompareTo(y.GetDouble(tourArrivalIdx)));

							// Lap sizes are keyed by tour row and cleared per person so the
							// dictionaries do not grow over the whole run.
							workBasedLapSizes.Clear();
							escortBasedLapSizes.Clear();

							foreach (String variableName in personMemRef.DataNames)
							{
								Int32 variableValue = -1;

								switch (variableName)
								{
									case "male":
										variableValue = (person.GetInt(personFemaleIdx) == 0 ? 1 : 0);
										break;
									case "isChild":
										variableValue = (personType.IsChild() ? 1 : 0);
										break;
									case "ageGt35":
										// The threshold 6 is compared against the coded age value
										// read from the person row, not a raw age in years.
										variableValue = (person.GetInt(personAgeIdx) > 6 ? 1 : 0);
										break;
									default:
										// Any other person variable must be named "is" followed by
										// a PersonType name; anything else stops the run with an
										// exception.
										if (!variableName.StartsWith("is"))
										{
											throw new ModelFrameworkException(ModelFrameworkException.Subtype.UnrecognizedParameter, "Unexpected DataName.");
										}
										// Enum.Parse throws if the text after removing "is" is not
										// a PersonType name.
										variableValue = (personType == (PersonType)Enum.Parse(typeof(PersonType), variableName.Replace("is", "")) ? 1 : 0);
										break;
								}

								personMemRef.Data[0][personOffsetsMap[variableName]] = variableValue;
							}

							DailyActivityPatternEnum personDap = (DailyActivityPatternEnum)person[personDapIdIdx];

							foreach (String variableName in dayMemRef.DataNames)
							{
								Int32 variableValue = -1;

								switch (variableName)
								{
									case "2+Work":
										variableValue = (personDap.NumberDAPWorkTours() <= 1 ? 0 : 1);
										break;
									case "numWork":
										variableValue = personDap.NumberDAPWorkTours();
										break;
								}

								// Day variables other than 2+Work and numWork are left untouched,
								// keeping whatever value they already held.
								if (variableValue != -1)
								{
									dayMemRef.Data[0][dayOffsetmap[variableName]] = variableValue;
								}
							}


							// Iterate over tours for this person
							foreach (IList tour in personTours)
							{
								// Select the correct model for this tour
								OutingPurposes purpose = (OutingPurposes)tour.GetInt(tourPurpIdx);
								OutingPurposes rootPurpose = purpose;
								OutingPurposes subTourPurpose = purpose;

								double arrivalTime = tour.GetDouble(tourParentArrivalIdx); // The person's arrival time back home on the starting tour
								double departureTime = tour.GetDouble(tourParentDepartureIdx); // The person's departure time toward work on the parentl tour (from home)
								double tourArrivalTime = tour.GetDouble(tourArrivalIdx); // The arrival time of the escort tour
								double tourDepartureTime = tour.GetDouble(tourDepartureIdx); // The departure time of the escort tour

								// Check for Schedule Conflicts
								if (tourArrivalTime < arrivalTime)
								{
									// If we get an early departure before the person was recorded as being home, assuming they left early for work so they weren't available for school take
									// This is likely due to different HHs with the same HH number being collapsed together. Just assume they took the kids to school sooner
									tourArrivalTime += 24;
								}

								// Same wrap rule for the second half: a parent departure earlier
								// than the tour departure is taken as the next day, so the period
								// count stays non-negative.
								if (departureTime < tourDepartureTime)
								{
									// If the person is recorded as leaving early on escort take just to be back to work on time
									departureTime += 24;
								}

								// Lap sizes count half-hour periods: the hour difference is
								// doubled and rounded, e.g. a subtour arriving at 13.5 after a
								// parent arrival of 12.0 gives (1.5 * 2) = 3 periods.
								workBasedLapSizes[tour] = (Int32)Math.Round((tourArrivalTime - arrivalTime) * 2);
								escortBasedLapSizes[tour] = (Int32)Math.Round((departureTime - tourDepartureTime) * 2);

								// Only tours with at least one available period on either half are
								// treated as subtours; a tour with both sizes below 1 is skipped
								// with no stops output.
								if (workBasedLapSizes[tour] >= 1 || escortBasedLapSizes[tour] >= 1)
								{
									// If we're here, we're actually getting a sub-tour instead of an escort tour
									if (purpose.IsCompoundPurpose() && purpose.IsWorkBasedPurpose())
									{
										rootPurpose = OutingPurposes.WorkBased;
										subTourPurpose = purpose.RemovePurpose(OutingPurposes.WorkBased);
									}
									else
									{
										throw new ModelFrameworkException(ModelFrameworkException.Subtype.InvalidChoice, "Must be a WorkBased subtour.");
									}

									// Work subtours use the default alternatives; every other
									// subtour purpose switches the model to alternative set B.
									Boolean isHighDemand = !(subTourPurpose == OutingPurposes.Work); // Want to periodize WorkBasedToOther differently than the rest of the nonmandatory-2 purposes

									SetUpTourVariables(tourMemRef, tourOffsetmap, workBasedLapSizes, escortBasedLapSizes, tour, subTourPurpose);

									foreach (String variableName in tourLevelOfServiceMemRef.DataNames)
									{
										Double variableValue = -1;

										switch (variableName)
										{
											case "roundTripDistance":
												// Two points in time - arrival and departure
												Double outTourArrivalTime = tour.GetDouble(tourArrivalIdx);
												Double outTourDepartureTime = tour.GetDouble(tourDepartureIdx);

												Int32 originZoneId = tour.GetInt(tourOriginZoneIdIdx);
												Int32 destinationZoneId = tour.GetInt(tourDestZoneIdx);

												MatrixReaderDataReference arrivalTimeHighway = GetHighwayMatrixForTime(outTourArrivalTime);
												MatrixReaderDataReference departureTimeHighway = GetHighwayMatrixForTime(outTourDepartureTime);

												// Set the current origin
												arrivalTimeHighway.CurrentZone = originZoneId;
												departureTimeHighway.CurrentZone = originZoneId;

												// Distance is the sum of the origin-to-destination
												// highway distance read from the skim for the
												// arrival time and the one for the departure time;
												// zone ids are 1-based, hence the minus one.
												variableValue = (Double)arrivalTimeHighway.CurrentRows["dapdist"][destinationZoneId - 1] + departureTimeHighway.CurrentRows["dapdist"][destinationZoneId - 1];
												break;
											default:
												break;
										}
										// Names other than roundTripDistance are written as -1, so
										// any other level-of-service input reaches the model as
										// -1.
										tourLevelOfServiceMemRef.Data[0][tourLevelOfServiceOffsetmap[variableName]] = variableValue;
									}
					
									TourMode parentMode = (TourMode)tour[tourParentModeIdx];
									workBasedSubtourMemRef.Data[0][workBasedSubtourOffsetmap["parentDriveAlone"]] = (parentMode == TourMode.DriveAlone ? 1 : 0);

									// Run the correct model for this tour (need to differentiate by position in linear array)
									StopGenerationSubmodel relevantModel = submodelsByPurpose[rootPurpose][0]; // 0 is the first submodel listed which is first lap

									// Find number of laps
									Int32 randomSeed = (tour as IList).GetRandomIndex(tourPersonIdIdx, tourTourIdIdx) + RandomSeedDecouplerOffset;
									Int32 stopLaps = workBasedLapSizes[tour];

									// With no available periods on the first half the model is not
									// run and no lap 1 row is output.
									if (stopLaps > 0)
									{
										relevantModel.AvailablePeriods = stopLaps;
										relevantModel.UseAlternativesB = isHighDemand;
										relevantModel.AllowNoStops = true;
										relevantModel.UpdateAvailability();

										// Inputs are rebound on every run because the submodel for
										// a purpose is shared across all tours; each memory
										// reference holds a single row that is overwritten per
										// household, person and tour.
										relevantModel.Household.AllData = householdMemRef.Data;
										relevantModel.Person.AllData = personMemRef.Data;
										relevantModel.Day.AllData = dayMemRef.Data;
										relevantModel.Tour.AllData = tourMemRef.Data;
										relevantModel.TourLevelOfService.AllData = tourLevelOfServiceMemRef.Data;
										relevantModel.WorkBasedSubtour.AllData = workBasedSubtourMemRef.Data;

										// We always pass the random seed decouple offset in order to decouple the random seed from the rest of the program.
										// This should be considered when passing the random seed for each model run
										relevantModel.Run(randomSeed + 1); // We add 1 for the first lap and 2 for the second lap
										
										StopAlternative lap1WorkBasedStops = relevantModel.Choice as StopAlternative;
										// Export chosen number of Lap 1 stops - always output this, even when the result for all fields is a 0 in order to track selection
										OutputStopsForChoice(zone.Value, hhinc5s, hhId, personId, tour.GetInt(tourTourIdIdx), 1,
											lap1WorkBasedStops, personType, purpose, -1, -1, 0);

										// Parse out the count for the first lap
										int lap1StopCount = 0;
										for (int stopCountIdx = 0; stopCountIdx < lap1WorkBasedStops.StopPurposeIds.Count; stopCountIdx++)
										{
											int stopCount = lap1WorkBasedStops.StopCounts[stopCountIdx];
											lap1StopCount += stopCount;
										}

										// Save output that we need for subsequent laps
										foreach (String variableName in stopsHalfTour1MemRef.DataNames)
										{
											int variableValue = -1;

											// Save the total intermediate stop purpose count for lap 1 (used in lap 2)
											if (variableName == "totalStops")
											{
												variableValue = lap1StopCount;
											}

											stopsHalfTour1MemRef.Data[0][stopsHalfTour1Offsetmap[variableName]] = variableValue;
										}
									}
									else
									{
										// Create 'blank' memory values as a lap 1 output since we won't run it (there's no possible alternatives) so we can use the output values as it if we ever expand
										// This can also account for issues with lap 2 if lap 1 is invalid
										// There's no need to do this with any other 'blank' alternatives as they are conditional on this value
										// Right now, the outputs are only used in lap 2 but we might THEORETICALLY use these values in a third lap?
										foreach (String variableName in stopsHalfTour1MemRef.DataNames)
										{
											// Zeros here keep lap 2 from reading the previous
											// tour's lap 1 totals when lap 1 was not run.
											stopsHalfTour1MemRef.Data[0][stopsHalfTour1Offsetmap[variableName]] = 0;
										}
									}

									// Run the correct model for this tour (need to differentiate by position in linear array)
									int stopLaps2 = escortBasedLapSizes[tour];
									if (stopLaps2 > 0)
									{
										// Lap 2 reuses the lap 1 inputs set above and additionally
										// sees the lap 1 stop totals.
										relevantModel = submodelsByPurpose[rootPurpose][1]; // Index 1 is always the second lap
										relevantModel.AvailablePeriods = stopLaps2;
										relevantModel.UseAlternativesB = isHighDemand;
										relevantModel.AllowNoStops = true;
										relevantModel.UpdateAvailability();

										relevantModel.Household.AllData = householdMemRef.Data;
										relevantModel.Person.AllData = personMemRef.Data;
										relevantModel.Day.AllData = dayMemRef.Data;
										relevantModel.Tour.AllData = tourMemRef.Data;
										relevantModel.TourLevelOfService.AllData = tourLevelOfServiceMemRef.Data;
										relevantModel.StopsHalfTour1.AllData = stopsHalfTour1MemRef.Data;
										relevantModel.WorkBasedSubtour.AllData = workBasedSubtourMemRef.Data;

										// We always pass the random seed decouple offset in order to decouple the random seed from the rest of the program.
										// This should be considered when passing the random seed for each model run
										relevantModel.Run(randomSeed + 2); // We add 1 for the first lap and 2 for the second lap

										StopAlternative lap2WorkBasedStops = relevantModel.Choice as StopAlternative;
										// Export chosen number of Lap 2 stops - always output this, even when the result for all fields is a 0 in order to track selection
										OutputStopsForChoice(zone.Value, hhinc5s, hhId, personId, tour.GetInt(tourTourIdIdx), 2,
											lap2WorkBasedStops, personType, purpose, -1, -1, 0);
									}
								}
							}
						}
					}
				}
				
				// Save the outputs to the DBF file
				(StopsForOutput as DbfDataReference).SaveData(GetStopsOutputColDefs());
				
				return 0;
			}
		}
	}
}
