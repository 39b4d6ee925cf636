// Namespaces SensArray.ContinuousRead.cs imports but takes nothing from (a namespace exists in an assembly only with a type in it).
namespace rfid_console.Code.SensArray.Back_Door.BsDacVolts { internal static class NamespaceMarker { } }
namespace rfid_console.Code.SensArray.Class__File___Etc_ { internal static class NamespaceMarker { } }
