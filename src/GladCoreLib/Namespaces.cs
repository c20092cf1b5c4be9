// PelleNex and GladCoreLib are one namespace under two names; the types live in GladCoreLib.
global using PelleNex = GladCoreLib;

// Namespaces that the files import but use nothing from.
namespace GladNet { }
namespace GladDebug { }
namespace GladPPDefLib { }
