/*
 * Runs one charging session against a central system in a fixed order: boot, authorize, start, one
 * meter value, stop. It prints each answer as it goes. All calls go through one client built from
 * the URL. Any exception is caught and printed with the URL, and it gives exit code 1, as a tag
 * that is not accepted also does.
 */
namespace Zenvibex.ObraNia.ChargingStation.Examples.Ocpp
{
    #region Namespaces
    using System;
    using Zenvibex.ObraNia.ChargingStation.Ocpp;
    using Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemService1_6Client;
    #endregion

    /// <summary>
    /// Example: boots at the central system, authorizes a tag, starts a transaction, reports meter
    /// values and stops it, printing what the central system answered.
    /// Usage: OcppExample [CENTRAL_SYSTEM_URL (http://127.0.0.1:8180/)] [IDTAG (04A1B2C3)]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8180/";
            string idTag = args.Length > 1 ? args[1] : "04A1B2C3";
            const string box = "ZV-0001";
            try
            {
                CentralSystemService1_6Client client = CentralSystemServiceClientFactory.Create(url, "127.0.0.1", 8080);
                DateTime time;
                int interval;
                // time and interval are filled from the reply. The returned status is printed but
                // never checked, so the later steps run even when the boot is not Accepted.
                RegistrationStatus boot = client.BootNotification(box, "Zenvibex", "ObraNia", "SN-1", "CB-1", "1.0", null, null, "DRS202M", "M-1", out time, out interval);
                Console.WriteLine("BootNotification: {0}, central system time {1:u}, heartbeat every {2} s", boot, time, interval);

                // If Authorize returns null, reading info.status throws, and the catch below
                // reports the failure.
                IdTagInfo info = client.Authorize(box, idTag);
                Console.WriteLine("Authorize {0}: {1}", idTag, info.status);
                // Only an Accepted tag goes on. Blocked, Expired, Invalid or ConcurrentTx all end
                // the run with exit code 1 before any transaction starts.
                if (info.status != AuthorizationStatus.Accepted)
                {
                    return 1;
                }

                // The meter start is 1000 Wh. The tag status from this reply comes back in info
                // and replaces the Authorize result.
                int transactionId = client.StartTransaction(box, 1, idTag, DateTime.UtcNow, 1000, null, out info);
                Console.WriteLine("StartTransaction: id {0}, tag {1}", transactionId, info.status);

                // Both readings are built here. The periodic 1500 Wh reading goes out with
                // MeterValues, while the 2250 Wh Transaction.End reading goes out only with
                // StopTransaction.
                MeterValue[] values = { Energy(1500, ReadingContext.SamplePeriodic), Energy(2250, ReadingContext.TransactionEnd) };
                client.MeterValues(box, 1, transactionId, new MeterValue[] { values[0] });
                Console.WriteLine("MeterValues: sent {0} Wh", values[0].sampledValue[0].value);

                info = client.StopTransaction(box, transactionId, idTag, DateTime.UtcNow, 2250, Reason.Local, values);
                // Unlike after Authorize, a null info is handled here and prints (no info).
                Console.WriteLine("StopTransaction: tag {0}", info == null ? "(no info)" : info.status.ToString());
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Central system at {0} failed: {1}: {2}", url, ex.GetType().Name, ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Energy register reading in Wh
        /// </summary>
        private static MeterValue Energy(int wh, ReadingContext context)
        {
            SampledValue value = new SampledValue();
            value.value = wh.ToString();
            value.context = context;
            // Each Specified flag must be set, or XmlSerializer leaves that optional element out
            // of the sampled value.
            value.contextSpecified = true;
            value.measurand = Measurand.EnergyActiveImportRegister;
            value.measurandSpecified = true;
            value.unit = UnitOfMeasure.Wh;
            value.unitSpecified = true;
            MeterValue meterValue = new MeterValue();
            meterValue.timestamp = DateTime.UtcNow;
            meterValue.sampledValue = new SampledValue[] { value };
            return meterValue;
        }
    }
}
