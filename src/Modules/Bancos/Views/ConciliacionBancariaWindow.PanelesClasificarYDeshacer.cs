/*
 * Builds the action panels of the bank reconciliation window. Each ConstruirPanel method fills the
 * shared _panelAccion with help text, input controls and a coloured button for one selected
 * MovimientoFila. The buttons call the shared _repository for that row; on success
 * CargarMovimientos reloads the list and Status reports the result, otherwise Status shows the
 * exception message. The classify, pending, transfer and duplicate panels also register a bulk
 * variant through AgregarBotonAplicarATodos, passing a label, a confirmation template, a
 * validation check and a per-row action. The undo panels choose between a plain undo and undoing a
 * split, and the split undo is blocked while any child payment is already resolved.
 */
using Avalonia.Controls;
using Avalonia.Media;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Controls;
using System;
using System.Linq;

namespace SolvaDor.Modules.Bancos.Views;

public sealed partial class ConciliacionBancariaWindow : Window
{
	/// <summary>
	/// Panel for imputing the movement to a ledger account picked in a LookupBox over SubCuentas08.
	/// The description box is prefilled with the movement's own TipoMovimiento, so the user can
	/// keep it or edit it.
	/// </summary>
	private void ConstruirPanelClasificar(MovimientoFila fila)
	{
		_panelAccion.Children.Add(new TextBlock
		{
			Text = LanguageService.T("Bancos.Conciliacion.CuentaDestino", "Cuenta contable :")
		});
		var lookupCuenta = new LookupBox
		{
			TableName = "SubCuentas08",
			KeyField = "CodCuenta",
			DescriptionField = "Titulo",
			CodeWidth = 90,
			DescriptionWidth = 200,
			ForceEditable = true
		};
		_panelAccion.Children.Add(lookupCuenta);
		_panelAccion.Children.Add(new TextBlock
		{
			Text = LanguageService.T("Bancos.Conciliacion.TipoMovimiento", "Descripción / tipo :")
		});
		var txtTipo = new TextBox
		{
			Text = fila.Mov.TipoMovimiento
		};
		_panelAccion.Children.Add(txtTipo);
		var btnClasificar = new Button
		{
			Content = LanguageService.T("Bancos.Conciliacion.Clasificar", "Clasificar (genera asiento)")
		};
		Colorear(btnClasificar, ColorMorado);
		// Checks run in order, bank account first and then ledger code, so only the first missing
		// input is reported. The repository call receives the working account's CodCuentaBanco,
		// the trimmed ledger code, the description (empty when null) and the quick cost centre,
		// which is passed as null when its code is blank.
		btnClasificar.Click += delegate
		{
			CuentaBancoPropia cuenta2 = ObtenerCuentaTrabajo();
			if (cuenta2 == null)
			{
				Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), isError: true);
			}
			else if (string.IsNullOrWhiteSpace(lookupCuenta.Code))
			{
				Status(LanguageService.T("Bancos.Conciliacion.FaltaCuentaClasificar", "Indica la cuenta contable a la que imputar este movimiento."), isError: true);
			}
			else
			{
				// The reload and the success message only happen when the repository call did not
				// throw. On failure the list stays as it was and the exception message goes to the
				// status line.
				try
				{
					_repository.ClasificarMovimiento(fila.Mov, cuenta2.CodCuentaBanco, lookupCuenta.Code!.Trim(), txtTipo.Text ?? string.Empty, string.IsNullOrWhiteSpace(_lookupCentroCosteRapido.Code) ? null : _lookupCentroCosteRapido.Code);
					CargarMovimientos();
					Status(LanguageService.T("Bancos.Conciliacion.Clasificado", "Movimiento clasificado y asiento generado."), isError: false);
				}
				catch (Exception ex)
				{
					Status(ex.Message, isError: true);
				}
			}
		};
		_panelAccion.Children.Add(btnClasificar);
		// The validator repeats the single-button checks and returns false after setting the
		// status, so both paths demand the same inputs. The per-row action reads lookupCuenta and
		// txtTipo when it runs, not when the panel is built. It has no try/catch, so a repository
		// exception leaves the delegate.
		AgregarBotonAplicarATodos(LanguageService.T("Bancos.Conciliacion.Clasificar", "Clasificar (genera asiento)"), LanguageService.T("Bancos.Conciliacion.ConfirmarClasificarTodos", "Se generará un asiento independiente para cada uno de los {0} movimientos marcados, con la misma cuenta contable y descripción. ¿Continuar?"), delegate
		{
			if (ObtenerCuentaTrabajo() == null)
			{
				Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), isError: true);
				return false;
			}
			if (string.IsNullOrWhiteSpace(lookupCuenta.Code))
			{
				Status(LanguageService.T("Bancos.Conciliacion.FaltaCuentaClasificar", "Indica la cuenta contable a la que imputar este movimiento."), isError: true);
				return false;
			}
			return true;
		}, delegate(MovimientoFila f)
		{
			// There is no null check on the working account here; the validator passed alongside
			// this action tests both it and the ledger code.
			CuentaBancoPropia cuentaBancoPropia = ObtenerCuentaTrabajo();
			_repository.ClasificarMovimiento(f.Mov, cuentaBancoPropia.CodCuentaBanco, lookupCuenta.Code!.Trim(), txtTipo.Text ?? string.Empty, string.IsNullOrWhiteSpace(_lookupCentroCosteRapido.Code) ? null : _lookupCentroCosteRapido.Code);
		}, LanguageService.T("Bancos.Conciliacion.ClasificadosOk", "{0} de {1} movimientos clasificados y con su asiento generado."));
	}

	/// <summary>
	/// Marks the movement without posting anything; the sign of Importe picks which repository call
	/// is made.
	/// </summary>
	private void ConstruirPanelPendienteIdentificar(MovimientoFila fila)
	{
		_panelAccion.Children.Add(new TextBlock
		{
			Text = ((fila.Mov.Importe > 0m) ? LanguageService.T("Bancos.Conciliacion.AyudaCobroPendiente", "Se dejará como \"Cobro pendiente de asignar\" -- no se genera ningún asiento todavía.") : LanguageService.T("Bancos.Conciliacion.AyudaPendienteIdentificar", "Se dejará como \"Pendiente de identificar\" (cuenta 555 orientativa) -- no se genera ningún asiento todavía.")),
			TextWrapping = TextWrapping.Wrap,
			Foreground = Brushes.Gray
		});
		var btnPendienteIdent = new Button
		{
			Content = LanguageService.T("Bancos.Conciliacion.MarcarPendienteIdentificar", "Marcar")
		};
		Colorear(btnPendienteIdent, ColorAmbar);
		btnPendienteIdent.Click += delegate
		{
			try
			{
				// Worked cases: an Importe of 12.50 goes to MarcarCobroPendienteAsignar. An
				// Importe of -12.50, or exactly 0, takes the else branch to
				// MarcarPendienteIdentificar. This is the same test that chose the help text
				// above.
				if (fila.Mov.Importe > 0m)
				{
					_repository.MarcarCobroPendienteAsignar(fila.Mov);
				}
				else
				{
					_repository.MarcarPendienteIdentificar(fila.Mov);
				}
				CargarMovimientos();
				Status(LanguageService.T("Bancos.Conciliacion.Marcado", "Movimiento actualizado."), isError: false);
			}
			catch (Exception ex)
			{
				Status(ex.Message, isError: true);
			}
		};
		_panelAccion.Children.Add(btnPendienteIdent);
		// The bulk validator always returns true, because marking needs no extra input. Each row
		// is tested on its own Importe, so a mixed selection is split between the two marks.
		AgregarBotonAplicarATodos(LanguageService.T("Bancos.Conciliacion.MarcarPendienteIdentificar", "Marcar"), LanguageService.T("Bancos.Conciliacion.ConfirmarPendienteIdentificarTodos", "Se marcarán {0} movimientos como pendientes de identificar/de asignar, cada uno según su propio importe. ¿Continuar?"), () => true, delegate(MovimientoFila f)
		{
			if (f.Mov.Importe > 0m)
			{
				_repository.MarcarCobroPendienteAsignar(f.Mov);
			}
			else
			{
				_repository.MarcarPendienteIdentificar(f.Mov);
			}
		}, LanguageService.T("Bancos.Conciliacion.MarcadosOk", "{0} de {1} movimientos actualizados."));
	}

	/// <summary>
	/// A transfer is recorded through the same ClasificarMovimiento call as a classification. It
	/// uses the destination account's CodCuenta as the ledger code and a fixed, translated Traspaso
	/// description.
	/// </summary>
	private void ConstruirPanelTraspaso(MovimientoFila fila)
	{
		_panelAccion.Children.Add(new TextBlock
		{
			Text = LanguageService.T("Bancos.Conciliacion.CuentaDestinoTraspaso", "Cuenta propia de destino :")
		});
		// The list is filtered and materialised once by ToList when the panel is built. The
		// working account is excluded, and if none is selected every account is offered. The combo
		// does not recompute this list itself, so it reflects the selection at build time.
		ComboBox comboDestino = new ComboBox
		{
			ItemsSource = _cuentas.Where(delegate(CuentaBancoPropia c)
			{
				CuentaBancoPropia cuentaTrabajo = ObtenerCuentaTrabajo();
				return cuentaTrabajo == null || c.CodCuentaBanco != cuentaTrabajo.CodCuentaBanco;
			}).ToList(),
			DisplayMemberBinding = new Avalonia.Data.Binding("DescripcionMostrar")
		};
		_panelAccion.Children.Add(comboDestino);
		_panelAccion.Children.Add(new TextBlock
		{
			Text = LanguageService.T("Bancos.Conciliacion.AyudaTraspaso", "El movimiento correspondiente en la otra cuenta hay que resolverlo aparte, cuando se importe su propio extracto."),
			TextWrapping = TextWrapping.Wrap,
			Foreground = Brushes.Gray
		});
		var btnTraspaso = new Button
		{
			Content = LanguageService.T("Bancos.Conciliacion.Traspasar", "↔ Traspasar (genera asiento)")
		};
		Colorear(btnTraspaso, ColorCian);
		btnTraspaso.Click += delegate
		{
			CuentaBancoPropia cuenta2 = ObtenerCuentaTrabajo();
			if (cuenta2 == null)
			{
				Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), isError: true);
			}
			else if (!(comboDestino.SelectedItem is CuentaBancoPropia destino))
			{
				Status(LanguageService.T("Bancos.Conciliacion.FaltaDestino", "Selecciona la cuenta de destino."), isError: true);
			}
			else
			{
				try
				{
					_repository.ClasificarMovimiento(fila.Mov, cuenta2.CodCuentaBanco, destino.CodCuenta, LanguageService.T("Bancos.Conciliacion.TipoTraspaso", "Traspaso"), string.IsNullOrWhiteSpace(_lookupCentroCosteRapido.Code) ? null : _lookupCentroCosteRapido.Code);
					CargarMovimientos();
					Status(LanguageService.T("Bancos.Conciliacion.Traspasado", "Traspaso registrado."), isError: false);
				}
				catch (Exception ex)
				{
					Status(ex.Message, isError: true);
				}
			}
		};
		_panelAccion.Children.Add(btnTraspaso);
		AgregarBotonAplicarATodos(LanguageService.T("Bancos.Conciliacion.Traspasar", "↔ Traspasar (genera asiento)"), LanguageService.T("Bancos.Conciliacion.ConfirmarTraspasoTodos", "Se generará un traspaso independiente para cada uno de los {0} movimientos marcados, a la misma cuenta de destino. ¿Continuar?"), delegate
		{
			if (ObtenerCuentaTrabajo() == null)
			{
				Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), isError: true);
				return false;
			}
			if (!(comboDestino.SelectedItem is CuentaBancoPropia))
			{
				Status(LanguageService.T("Bancos.Conciliacion.FaltaDestino", "Selecciona la cuenta de destino."), isError: true);
				return false;
			}
			return true;
		}, delegate(MovimientoFila f)
		{
			CuentaBancoPropia cuentaBancoPropia = ObtenerCuentaTrabajo();
			// The cast is unchecked here; the validator above returns false unless SelectedItem is
			// a CuentaBancoPropia. The selection is read for every row, so all marked rows go to
			// the same destination.
			CuentaBancoPropia cuentaBancoPropia2 = (CuentaBancoPropia)comboDestino.SelectedItem;
			_repository.ClasificarMovimiento(f.Mov, cuentaBancoPropia.CodCuentaBanco, cuentaBancoPropia2.CodCuenta, LanguageService.T("Bancos.Conciliacion.TipoTraspaso", "Traspaso"), string.IsNullOrWhiteSpace(_lookupCentroCosteRapido.Code) ? null : _lookupCentroCosteRapido.Code);
		}, LanguageService.T("Bancos.Conciliacion.TraspasadosOk", "{0} de {1} traspasos registrados."));
	}

	private void ConstruirPanelDuplicado(MovimientoFila fila)
	{
		_panelAccion.Children.Add(new TextBlock
		{
			Text = LanguageService.T("Bancos.Conciliacion.AyudaDuplicado", "No se genera ningún asiento -- se marca solo como duplicado para distinguirlo a simple vista."),
			TextWrapping = TextWrapping.Wrap,
			Foreground = Brushes.Gray
		});
		var btnDuplicado = new Button
		{
			Content = LanguageService.T("Bancos.Conciliacion.MarcarDuplicado", "Marcar como duplicado")
		};
		Colorear(btnDuplicado, ColorGris);
		btnDuplicado.Click += delegate
		{
			try
			{
				_repository.MarcarDuplicado(fila.Mov);
				CargarMovimientos();
				Status(LanguageService.T("Bancos.Conciliacion.Marcado", "Movimiento actualizado."), isError: false);
			}
			catch (Exception ex)
			{
				Status(ex.Message, isError: true);
			}
		};
		_panelAccion.Children.Add(btnDuplicado);
		// The bulk validator always passes, since no input is needed, and every row gets the same
		// MarcarDuplicado call.
		AgregarBotonAplicarATodos(LanguageService.T("Bancos.Conciliacion.MarcarDuplicado", "Marcar como duplicado"), LanguageService.T("Bancos.Conciliacion.ConfirmarDuplicadoTodos", "Se marcarán {0} movimientos como duplicados. ¿Continuar?"), () => true, delegate(MovimientoFila f)
		{
			_repository.MarcarDuplicado(f.Mov);
		}, LanguageService.T("Bancos.Conciliacion.MarcadosOk", "{0} de {1} movimientos actualizados."));
	}

	/// <summary>
	/// Routes by state: a Dividido movement goes to the split-undo panel before any duplicate
	/// check, so a split marked Duplicado still reaches it.
	/// </summary>
	private void ConstruirPanelDeshacer(MovimientoFila fila)
	{
		if (fila.Mov.Estado == EstadoConciliacion.Dividido)
		{
			ConstruirPanelDeshacerDivision(fila);
			return;
		}
		bool esClasificado = fila.Mov.Estado == EstadoConciliacion.Clasificado;
		// Undo is offered only for Conciliado or Clasificado movements that are not flagged
		// Duplicado. For example, a Clasificado movement with Duplicado true, or a movement in any
		// other state, gets only the explanatory text and no button.
		if (!((fila.Mov.Estado == EstadoConciliacion.Conciliado || esClasificado) && !fila.Mov.Duplicado))
		{
			_panelAccion.Children.Add(new TextBlock
			{
				Text = LanguageService.T("Bancos.Conciliacion.DeshacerNoDisponible", "Este movimiento no está conciliado ni clasificado -- no hay ningún asiento que deshacer aquí."),
				TextWrapping = TextWrapping.Wrap,
				Foreground = Brushes.Gray
			});
		}
		else
		{
			// esClasificado picks both this help text and the confirmation message. The
			// reconciliation wording also mentions the receipt returning to pending, which the
			// classification wording leaves out.
			_panelAccion.Children.Add(new TextBlock
			{
				Text = (esClasificado ? LanguageService.T("Bancos.Conciliacion.AyudaDeshacerClasificado", "Se borrará el asiento contable generado. El movimiento vuelve a quedar pendiente de resolver, como si no se hubiera clasificado.") : LanguageService.T("Bancos.Conciliacion.AyudaDeshacer", "Se borrará el asiento contable generado y el recibo casado volverá a quedar pendiente de cobro/pago. El movimiento vuelve a quedar pendiente de resolver, como si no se hubiera conciliado.")),
				TextWrapping = TextWrapping.Wrap,
				Foreground = Brushes.Gray
			});
			var btnDeshacer = new Button
			{
				Content = LanguageService.T("Bancos.Conciliacion.Deshacer", "↩ Deshacer conciliación")
			};
			Colorear(btnDeshacer, ColorRojo);
			btnDeshacer.Click += async delegate
			{
				// The repository call runs only when the yes/no dialog returns true. Cancelling
				// leaves everything untouched and sets no status.
				if (await global::SolvaDor.Shared.Services.DialogService.PreguntarSiNoAsync(this, LanguageService.T("Bancos.Conciliacion.DeshacerConfirmarTitulo", "Deshacer conciliación"), esClasificado ? LanguageService.T("Bancos.Conciliacion.DeshacerConfirmarMensajeClasificado", "Se borrará el asiento contable generado. ¿Seguro que quieres deshacer esta clasificación?") : LanguageService.T("Bancos.Conciliacion.DeshacerConfirmarMensaje", "Se borrará el asiento contable generado y el recibo volverá a quedar pendiente. ¿Seguro que quieres deshacer esta conciliación?"), LanguageService.T("Bancos.Conciliacion.Deshacer", "↩ Deshacer conciliación"), LanguageService.T("Common.Cancel", "Cancelar")))
				{
					try
					{
						_repository.DeshacerConciliacion(fila.Mov);
						CargarMovimientos();
						Status(LanguageService.T("Bancos.Conciliacion.Deshecho", "Deshecho -- el movimiento vuelve a estar pendiente."), isError: false);
					}
					catch (Exception ex)
					{
						Status(ex.Message, isError: true);
					}
				}
			};
			_panelAccion.Children.Add(btnDeshacer);
		}
	}

	private void ConstruirPanelDeshacerDivision(MovimientoFila fila)
	{
		// Child payments are found among _todas by MovimientoOrigen equal to this movement's
		// CodMovimiento, so only rows already loaded in the window are counted.
		var hijos = _todas.Where((MovimientoFila f) => f.Mov.MovimientoOrigen == fila.Mov.CodMovimiento).ToList();
		// Any child that is not marked duplicate and is in Conciliado or Clasificado state blocks
		// the undo. Children in other states, or marked duplicate, do not count toward the total
		// shown in the message.
		var yaAsignados = hijos.Where((MovimientoFila h) => !h.Mov.Duplicado && (h.Mov.Estado == EstadoConciliacion.Conciliado || h.Mov.Estado == EstadoConciliacion.Clasificado)).ToList();
		// Example: with three children, one Conciliado, one Conciliado but Duplicado, and one
		// pending, yaAsignados holds one. The message then reads 1 of 3, and no button is added.
		if (yaAsignados.Count > 0)
		{
			_panelAccion.Children.Add(new TextBlock
			{
				Text = string.Format(LanguageService.T("Bancos.Conciliacion.DeshacerDivisionBloqueada", "No se puede deshacer esta división: {0} de los {1} pagos en que se repartió ya están resueltos (tienen su propio asiento contable). Resuélvelos o bórralos uno a uno primero, desde la rejilla normal (busca los movimientos con la misma fecha y la nota \"Pago del reparto del movimiento #{2}\")."), yaAsignados.Count, hijos.Count, fila.Mov.CodMovimiento),
				TextWrapping = TextWrapping.Wrap,
				Foreground = Brushes.DarkRed
			});
			return;
		}
		// With zero children the alternative help text is shown, but the button is still added so
		// the original movement can be returned to pending.
		_panelAccion.Children.Add(new TextBlock
		{
			Text = ((hijos.Count > 0) ? string.Format(LanguageService.T("Bancos.Conciliacion.AyudaDeshacerDivision", "Se borrarán los {0} pagos en que se dividió este movimiento (ninguno está resuelto todavía). El movimiento original vuelve a quedar pendiente de resolver, como si nunca se hubiera dividido."), hijos.Count) : LanguageService.T("Bancos.Conciliacion.AyudaDeshacerDivisionSinHijos", "Los pagos en que se dividió este movimiento ya no existen (puede que se borraran de otra forma). El movimiento original vuelve a quedar pendiente de resolver.")),
			TextWrapping = TextWrapping.Wrap,
			Foreground = Brushes.Gray
		});
		Button btnDeshacerDivision = new Button
		{
			Content = LanguageService.T("Bancos.Conciliacion.DeshacerDivision", "↩ Deshacer división")
		};
		Colorear(btnDeshacerDivision, ColorRojo);
		btnDeshacerDivision.Click += async delegate
		{
			// The working account is checked before the dialog is shown, because DeshacerDivision
			// needs its CodCuentaBanco. The count in the confirmation comes from hijos as captured
			// when the panel was built.
			CuentaBancoPropia cuenta2 = ObtenerCuentaTrabajo();
			if (cuenta2 == null)
			{
				Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), isError: true);
			}
			else if (await global::SolvaDor.Shared.Services.DialogService.PreguntarSiNoAsync(this, LanguageService.T("Bancos.Conciliacion.DeshacerDivisionConfirmarTitulo", "Deshacer división"), string.Format(LanguageService.T("Bancos.Conciliacion.DeshacerDivisionConfirmarMensaje", "Se borrarán los {0} pagos generados por la división. ¿Seguro que quieres deshacerla?"), hijos.Count), LanguageService.T("Bancos.Conciliacion.DeshacerDivision", "↩ Deshacer división"), LanguageService.T("Common.Cancel", "Cancelar")))
			{
				try
				{
					_repository.DeshacerDivision(fila.Mov, cuenta2.CodCuentaBanco);
					CargarMovimientos();
					Status(LanguageService.T("Bancos.Conciliacion.Deshecho", "Deshecho -- el movimiento vuelve a estar pendiente."), isError: false);
				}
				catch (Exception ex)
				{
					Status(ex.Message, isError: true);
				}
			}
		};
		_panelAccion.Children.Add(btnDeshacerDivision);
	}
}
