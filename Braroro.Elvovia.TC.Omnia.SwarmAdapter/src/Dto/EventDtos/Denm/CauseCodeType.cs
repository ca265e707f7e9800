/*
 * Event cause codes whose numbers are set explicitly and listed out of numeric order, so integer
 * conversions depend on these assigned values, never on declaration position.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Denm
{
    public enum CauseCodeType
    {
        /// <summary>
        /// Holds 0, the value default(CauseCodeType) and any unassigned field take.
        /// </summary>
        reserved = 0,
        dangerousSituation = 99,
        signalViolation = 98,
        collisionRisk = 97,
        hazardousLocation_DangerousCurve = 96,
        emergencyVehicleApproaching = 95,
        stationaryVehicle = 94,
        humanProblem = 93,
        vehicleBreakdown = 91,
        dangerousEndOfQueue = 27,
        slowVehicle = 26,
        adverseWeatherCondition_Precipitation = 19,
        adverseWeatherCondition_Visibility = 18,
        postCrash = 92,
        rescueAndRecoveryWorkInProgress = 15,
        adverseWeatherCondition_ExtremeWeatherCondition = 17,
        accident = 2,
        roadworks = 3,
        impassability = 5,
        adverseWeatherCondition_Adhesion = 6,
        aquaplannning = 7,
        /// <summary>
        /// Values have gaps, such as none at 4 between 3 and 5; (CauseCodeType)4 still compiles but
        /// names no member, so Enum.IsDefined is needed to detect such input.
        /// </summary>
        trafficCondition = 1,
        hazardousLocation_ObstacleOnTheRoad = 10,
        hazardousLocation_AnimalOnTheRoad = 11,
        humanPresenceOnTheRoad = 12,
        wrongWayDriving = 14,
        hazardousLocation_SurfaceCondition = 9
    }
}
