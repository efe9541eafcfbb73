// Namespaces the files import that hold no type the agent uses (the imports stay as written).
namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Enums { }
namespace VALRITO.Libraries.Common.Mustache { }
