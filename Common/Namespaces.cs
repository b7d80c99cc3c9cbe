// Namespaces that the parts import (using lines) and take nothing from; each needs a type to exist.
namespace Zenvibex.ObraNia.ChargingStation.Common.BE.EvSeMetering { internal static class NamespaceHolder { } }
namespace Zenvibex.ObraNia.ChargingStation.Common.BE.Meter { internal static class NamespaceHolder { } }
namespace Zenvibex.ObraNia.ChargingStation.CommonCore { internal static class NamespaceHolder { } }
namespace Zenvibex.ObraNia.ChargingStation.Logging { internal static class NamespaceHolder { } }
namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Communications { internal static class NamespaceHolder { } }
