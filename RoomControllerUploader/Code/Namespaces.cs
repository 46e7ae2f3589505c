// Namespaces that files name in a using directive and that hold nothing else.
namespace RoomControllerUploader.Components.Modals { }
namespace RoomControllerUploader.Code.Storage { }
namespace TelroFen.Lib.Executor { }
namespace TelroFen.Lib.Localization { }
namespace TelroFen.Lib.ControlFlows.Events { }
namespace TelroFen.Resources.Languages { }
