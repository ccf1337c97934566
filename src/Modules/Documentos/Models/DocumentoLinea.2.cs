namespace SolvaDor.Modules.Documentos.Models;
