// Namespaces that the vendor adapters import (Token cloud, Pavo pieces) but in which nothing of this
// part is missing; they are declared here so those imports resolve.
namespace Galvotec.Pos.Fiscal.Configuration { }
namespace Galvotec.Pos.Fiscal.Logging { }
namespace Galvotec.Pos.Fiscal.Core { }
namespace Galvotec.Pos.Fiscal.Options { }
namespace Galvotec.Pos.Fiscal.Devices { }
