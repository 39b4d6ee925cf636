// Stands in for the reader vendor's SDK: namespaces the callers import but take nothing from (a namespace exists in an assembly only with a type in it).
namespace RFID.TagList { internal static class NamespaceMarker { } }
namespace RFID.LockBits { internal static class NamespaceMarker { } }
namespace RFID.RFIDReader { internal static class NamespaceMarker { } }
namespace rfid_reader_engineering { internal static class NamespaceMarker { } }
namespace ElreNex.ExceptionLoggingError { internal static class NamespaceMarker { } }
