/*
 * Declares an internal class ClearChargingProfile with no members.
 */
namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService {
    class ClearChargingProfile {
    }
}
