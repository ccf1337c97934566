using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Contabilidad.Services;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Tesoreria.Services;
using SolvaDor.Shared.Data;
using System.Data.Common;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
}
