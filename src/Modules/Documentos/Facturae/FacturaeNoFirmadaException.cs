/*
 * Exception type, an InvalidOperationException, carrying a message and an optional inner
 * exception.
 */
using System;

namespace SolvaDor.Modules.Documentos.Facturae;

public sealed class FacturaeNoFirmadaException(string mensaje, Exception? interior = null) : InvalidOperationException(mensaje, interior);
