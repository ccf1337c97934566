/*
 * Groups purchase invoices with IRPF withheld into one line per supplier, summing the three
 * taxable bases and the withheld amount, and records an incident for each supplier without a NIF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Modules.Impresos.ModelosHacienda.Models;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Services;

public static class Modelo111CalculoService
{
	public static ResultadoCalculoModelo111 Calcular(IReadOnlyList<FacturaFiscal> facturasCompra)
	{
		ResultadoCalculoModelo111 res = new ResultadoCalculoModelo111();
		// Invoices with zero TotalIrpf are skipped, and codes group case-insensitively, so "a1"
		// and "A1" merge, taking name and NIF from the first invoice.
		List<LineaPerceptor111> perceptores = (from g in (from f in facturasCompra
				where f.TotalIrpf != 0m
				select f).GroupBy((FacturaFiscal f) => f.CodTercero, StringComparer.OrdinalIgnoreCase)
			select new LineaPerceptor111
			{
				CodProveedor = g.Key,
				NombreFiscal = g.First().NombreFiscal,
				Nif = g.First().Nif,
				BaseRetenciones = g.Sum((FacturaFiscal f) => f.BaseImponible1 + f.BaseImponible2 + f.BaseImponible3),
				TotalRetenido = g.Sum((FacturaFiscal f) => f.TotalIrpf)
			}).OrderBy((LineaPerceptor111 p) => p.CodProveedor, StringComparer.OrdinalIgnoreCase).ToList();
		res.Perceptores.AddRange(perceptores);
		// Suppliers with a blank NIF stay in Perceptores; they only add an incident.
		foreach (LineaPerceptor111 p2 in perceptores.Where((LineaPerceptor111 p) => string.IsNullOrWhiteSpace(p.Nif)))
		{
			res.Incidencias.Add(new Incidencia(p2.CodProveedor + " - " + p2.NombreFiscal + ": sin NIF informado."));
		}
		return res;
	}
}
