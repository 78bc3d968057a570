# Configuration of household car ownership (AA): writes aa.json into the working directory.
import json

config = {
    "modelComponentName": "AA",
    "randomSeed": 7,
    "numberOfZones": 3,
    "altNames": ["0 cars", "1 car", "2 cars", "3+ cars"],
    "altIntrinsicValues": [0, 1, 2, 3],
    "altSpecificConsts": [0.0, 0.5, -0.5, -2.0],
    # durable values: income, adults, workers_f (Households) and density (ZoneAttributes)
    "durableCoeffs": [[0.0, 0.0, 0.0, 0.0], [0.4, 0.3, 0.2, -0.05], [0.8, 0.8, 0.6, -0.10], [1.0, 1.1, 0.8, -0.20]],
    "durableCoeffMap": {"Households": [[5, 0, 3]], "ZoneAttributes": [[1, 3, 1]]},
    # transient value: work_tr_pk (Households)
    "transientCoeffs": [[0.0], [-0.5], [-1.0], [-1.5]],
    "transientCoeffMap": {"Households": [[2, 0, 1]]},
    "dataReferences": [
        {"name": "Households", "type": "dbf", "file": "households.dbf"},
        {"name": "ZoneAttributes", "type": "dbf", "file": "zones.dbf"},
        {"name": "OutputNCars", "type": "dbf", "file": "ncars.dbf", "columns": [["hhid", "N", 8, 0], ["nCars", "N", 2, 0]]},
    ],
}

with open("aa.json", "w") as f:
    json.dump(config, f)
