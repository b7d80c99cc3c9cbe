namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    /// <summary>
    /// Raises critical alerts that need a restart or an operator: each is logged through the
    /// caller's logger and sent to the monitoring center with the events.
    /// </summary>
    public class Alerter
    {
        public enum AlertEnum
        {
            RestartDuringStartup,
            TimerTickCleanUp
        }

        private static readonly Alerter _instance = new Alerter();

        public static Alerter Instance
        {
            get { return _instance; }
        }

        public void SendAlert(AlertEnum alert, string message, ZenvibexLogger log)
        {
            log.Error("ALERT " + alert + ": " + message);
            MonitoringHelper.Record(MonitoringHelper.Format("ALERT " + alert, "", message, null));
        }
    }
}
