/*
 * Declares one query that returns summaries of a single customer's documents of a filter-chosen
 * kind.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using SolvaDor.Modules.Clientes.Models;
using Npgsql;

namespace SolvaDor.Modules.Clientes.Repositories;

public interface IClienteDocumentoRepository
{
    /// <summary>
    /// Both dates are nullable, so either bound of the range can be left open; seccion is a plain
    /// string.
    /// </summary>
    List<ClienteDocumentoResumen> ObtenerDocumentos(string codCliente, ClienteDocumentoFiltro filtro, DateTime? fechaDesde, DateTime? fechaHasta, string seccion);
}
