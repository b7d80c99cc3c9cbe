// The tests reach the part's internal helpers (CommState, Utils, XmlMessages).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Zenvibex.ObraNia.ChargingStation.Tests")]
