/*
 * Outcome of signing a Facturae invoice: signed, no certificate available, or deliberately left
 * unsigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml.Serialization;
using SolvaDor.Modules.Configuracion.Services;
using SolvaDor.Modules.Documentos.Models;
using Npgsql;

namespace SolvaDor.Modules.Documentos.Facturae;

public enum EstadoFirmaFacturae
{
    Firmada,
    SinCertificado,
    SinFirmarPorDecision
}
