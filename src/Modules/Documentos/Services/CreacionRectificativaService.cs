using System;
using System.Globalization;
using SolvaDor.Modules.Cartera.Services;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;

namespace SolvaDor.Modules.Documentos.Services
{
    /// <summary>
    /// Crea la factura rectificativa con <see cref="AccessDocumentoRepository"/> y, después,
    /// su recibo en Cartera. El cálculo del IVA de la rectificativa no vive aquí.
    /// </summary>
    public sealed class CreacionRectificativaService
    {
        private readonly AccessDocumentoRepository _repository;
        private readonly GeneracionRecibosAlFacturarService _recibos;

        public CreacionRectificativaService()
            : this(new AccessDocumentoRepository(), new GeneracionRecibosAlFacturarService())
        {
        }

        public CreacionRectificativaService(
            AccessDocumentoRepository repository,
            GeneracionRecibosAlFacturarService recibos)
        {
            _repository = repository;
            _recibos = recibos;
        }

        /// <summary>
        /// Lectura aparte y con su propia comprobación, además de la de los botones: ésta se llama
        /// también desde el código (la pantalla, una prueba), y no está bien que la operación más
        /// fina de distinguir pueda llegar sin pasar por la regla.
        /// </summary>
        public FacturaRectificable Leer(string codCliente, string numFactura, string seccion, bool yaEsRectificativa)
        {
            // This rule is checked here as well as in the buttons, so a call made from code cannot
            // skip it.
            string mal = ReglasRectificativa.PorQueNoSePuedeRectificar(
                esFacturaDeCliente: true,
                yaEsRectificativa: yaEsRectificativa,
                numeroFactura: numFactura);
            // A non-null message means the invoice cannot be corrected, and that message is thrown
            // as it is.
            if (mal != null) throw new InvalidOperationException(mal);

            return _repository.LeerFacturaRectificable(
                codCliente,
                (numFactura ?? "").Trim(),
                string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim());
        }

        public async System.Threading.Tasks.Task<ResultadoRectificativa> CrearAsync(SolicitudRectificativa solicitud)
        {
            // Lo primero y lo único crítico: que la rectificativa quede bien. Si esto va,
            // lo demás es accesorio y se avisa, no se esconde.
            var resultado = _repository.CrearFacturaRectificativa(solicitud);
            string mensaje = resultado.Mensaje ?? "";

            // El recibo se genera aparte. Si falla, la rectificativa ya está hecha y no se
            // deshace.
            try
            {
                string numFactura = resultado.Numero.ToString(CultureInfo.InvariantCulture);
                // An empty warning counts as success, and then the explanation of the receivable
                // is appended; a non-empty one is shown as a failure.
                string avisoRecibo = await _recibos.GenerarRecibosFacturaClienteAsync(solicitud.CodCliente, resultado.Seccion, numFactura);
                mensaje += string.IsNullOrWhiteSpace(avisoRecibo)
                    ? Environment.NewLine + Environment.NewLine
                      + ReglasRectificativa.ExplicacionRecibo(resultado.Numero, solicitud.NumFacturaOriginal, resultado.Total)
                    : Environment.NewLine + Environment.NewLine
                      + "⚠ La rectificativa está creada, pero su recibo NO: " + avisoRecibo
                      + Environment.NewLine + "Tendrás que darlo de alta a mano en Cartera.";
            }
            catch (Exception ex)
            {
                mensaje += Environment.NewLine + Environment.NewLine
                           + "⚠ La rectificativa está creada, pero su recibo NO: " + ex.Message
                           + Environment.NewLine + "Tendrás que darlo de alta a mano en Cartera.";
            }

            return new ResultadoRectificativa
            {
                Numero  = resultado.Numero,
                Seccion = resultado.Seccion,
                Total   = resultado.Total,
                Asiento = resultado.Asiento,
                Mensaje = mensaje
            };
        }
    }
}
