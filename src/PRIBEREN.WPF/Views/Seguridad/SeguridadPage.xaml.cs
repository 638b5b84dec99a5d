/*
 * Runs a WPF page for managing security data. It loads users, roles, permissions, access records
 * and audit events from SeguridadService into master ObservableCollections, then copies the
 * matching rows into the filtered collections that the five grids display. Data is fetched when
 * the page's Loaded event fires and again after each successful save, block or deactivate;
 * RefrescarTodo then rebuilds the filtered views, KPIs and role combo. Each service call runs
 * inside a DI scope created from App.CurrentServices. Three nullable selection fields hold the
 * form state: null means the form creates a new record, and the user and role Editar handlers set
 * them to switch into update mode until a Limpiar call resets them.
 */
using System;
using System.Collections.ObjectModel;
using PRIBEREN.WPF.Helpers;
using PRIBEREN.Security;
using PRIBEREN.Services.Seguridad;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace PRIBEREN.WPF.Views.Seguridad
{
    public partial class SeguridadPage : Page
    {
        /// <summary>
        /// Null while the user form is in create mode. BtnUsuarioEditar_Click sets it and
        /// LimpiarUsuario clears it. BtnUsuarioGuardar_Click reads it to choose between create and
        /// update, and to decide whether a password is mandatory.
        /// </summary>
        private UsuarioSistemaView? _usuarioSeleccionado;
        /// <summary>
        /// Plays the same part for the role form. When null, BtnRolGuardar_Click sends RolId 0 to
        /// the service and logs a create; otherwise it sends this row's RolId and logs an update.
        /// </summary>
        private RolSistemaView? _rolSeleccionado;
        /// <summary>
        /// When null, BtnPermisoGuardar_Click sends PermisoId 0 and logs the create action label.
        /// </summary>
        private PermisoSistemaView? _permisoSeleccionado;

        /// <summary>
        /// Each entity has a master collection holding everything last loaded and a filtered
        /// collection bound to its grid. Filters only copy references from master to filtered, so
        /// both collections share the same view objects.
        /// </summary>
        private ObservableCollection<UsuarioSistemaView> Usuarios { get; set; }
        private ObservableCollection<UsuarioSistemaView> UsuariosFiltrados { get; set; }
        private ObservableCollection<RolSistemaView> Roles { get; set; }
        private ObservableCollection<RolSistemaView> RolesFiltrados { get; set; }
        private ObservableCollection<PermisoSistemaView> PermisosSistema { get; set; }
        private ObservableCollection<PermisoSistemaView> PermisosFiltrados { get; set; }
        private ObservableCollection<AccesoSistemaView> Accesos { get; set; }
        private ObservableCollection<AccesoSistemaView> AccesosFiltrados { get; set; }
        private ObservableCollection<AuditoriaSistemaView> Auditorias { get; set; }
        private ObservableCollection<AuditoriaSistemaView> AuditoriasFiltradas { get; set; }

        public SeguridadPage()
        {
            InitializeComponent();

            // The collections must exist before ConfigurarDataGrids binds the grids to the
            // filtered ones and before RefrescarTodo reads them.
            Usuarios = new ObservableCollection<UsuarioSistemaView>();
            UsuariosFiltrados = new ObservableCollection<UsuarioSistemaView>();
            Roles = new ObservableCollection<RolSistemaView>();
            RolesFiltrados = new ObservableCollection<RolSistemaView>();
            PermisosSistema = new ObservableCollection<PermisoSistemaView>();
            PermisosFiltrados = new ObservableCollection<PermisoSistemaView>();
            Accesos = new ObservableCollection<AccesoSistemaView>();
            AccesosFiltrados = new ObservableCollection<AccesoSistemaView>();
            Auditorias = new ObservableCollection<AuditoriaSistemaView>();
            AuditoriasFiltradas = new ObservableCollection<AuditoriaSistemaView>();

            // With empty collections, RefrescarTodo sets every KPI to 0 and every summary to
            // "Mostrando 0 de 0", so the page shows defined text until the SQL load finishes.
            ConfigurarDataGrids();
            PrepararFormularios();
            RefrescarTodo();
            // Loading is deferred to Loaded, so the SQL round-trips run after the page is built
            // rather than inside the constructor.
            Loaded += SeguridadPage_Loaded;
        }

        /// <summary>
        /// An event handler has to be async void. CargarSeguridadSqlAsync catches the exceptions
        /// raised by the service and the loaders and shows them itself.
        /// </summary>
        private async void SeguridadPage_Loaded(object sender, RoutedEventArgs e)
        {
            await CargarSeguridadSqlAsync();
        }

        /// <summary>
        /// Resolves the service from a fresh scope and hands that scope back to the caller. The
        /// caller owns the scope and must dispose it when finished with the service, since the
        /// service belongs to that scope.
        /// </summary>
        private static SeguridadService CrearServicio(out IServiceScope scope)
        {
            scope = App.CurrentServices.CreateScope();

            return scope.ServiceProvider.GetRequiredService<SeguridadService>();
        }

        private async Task CargarSeguridadSqlAsync()
        {
            try
            {
                // One scope serves all five loads, so they share the same scoped service instance,
                // which is released when this method exits.
                using var scope =
                    App.CurrentServices.CreateScope();

                var service =
                    scope.ServiceProvider
                        .GetRequiredService<SeguridadService>();

                // Roles load first because CargarRolesSqlAsync fills the role combo that the user
                // form uses. If any load throws, the later loads and RefrescarTodo are skipped.
                // Collections already reloaded keep the new data, the rest keep their old
                // contents, and the grids keep showing the previous filtered rows.
                await CargarRolesSqlAsync(service);
                await CargarPermisosSqlAsync(service);
                await CargarUsuariosSqlAsync(service);
                await CargarAccesosSqlAsync(service);
                await CargarAuditoriaSqlAsync(service);

                // The loaders only fill the master collections. This call rebuilds the filtered
                // lists, summaries, KPIs and combo so the grids show the new data.
                RefrescarTodo();
            }
            catch (Exception ex)
            {
                // The message is built with App.UserSafeError rather than from the raw exception
                // text.
                MessageBox.Show(
                    "Error al cargar Seguridad desde SQL Server:\n\n" + App.UserSafeError(ex, "Operation"),
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the contents of Usuarios with display rows built from the service's user
        /// records; UsuariosFiltrados is left for the filter step.
        /// </summary>
        private async Task CargarUsuariosSqlAsync(SeguridadService service)
        {
            var usuarios =
                await service.ObtenerUsuariosAsync();

            Usuarios.Clear();

            foreach (var usuario in usuarios)
            {
                // Bloqueado takes priority over Activo. Bloqueado=true gives "Bloqueado" even when
                // Activo is true; Bloqueado=false with Activo=false gives "Inactivo". The block
                // check and the active-users KPI compare against these exact strings. A null
                // UltimoAcceso becomes "Nunca"; otherwise it is shown as dd/MM/yyyy HH:mm.
                Usuarios.Add(new UsuarioSistemaView
                {
                    UsuarioId = usuario.UsuarioId,
                    NombreCompleto = usuario.NombreCompleto,
                    UsuarioLogin = usuario.UsuarioLogin,
                    Correo = usuario.Correo,
                    Rol = usuario.Rol,
                    Estado = usuario.Bloqueado
                        ? "Bloqueado"
                        : usuario.Activo
                            ? "Activo"
                            : "Inactivo",
                    UltimoAcceso = usuario.UltimoAcceso?.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)
                        ?? "Nunca",
                    RequiereCambioPassword = usuario.RequiereCambioPassword
                });
            }
        }

        /// <summary>
        /// Rebuilds Roles, then the role-name combo, so the user form picks from the names in the
        /// latest role load, inactive roles included.
        /// </summary>
        private async Task CargarRolesSqlAsync(SeguridadService service)
        {
            var roles =
                await service.ObtenerRolesAsync();

            Roles.Clear();

            foreach (var rol in roles)
            {
                Roles.Add(new RolSistemaView
                {
                    RolId = rol.RolId,
                    Nombre = rol.Nombre,
                    Descripcion = rol.Descripcion,
                    Tipo = rol.Tipo,
                    Estado = rol.Activo ? "Activo" : "Inactivo"
                });
            }

            // Refreshing the combo here, before users load, fills CmbUsuarioRol early in the load
            // sequence.
            CargarCombos();
        }

        /// <summary>
        /// Replaces PermisosSistema. Activo maps to "Activo" or "Inactivo", and the permissions KPI
        /// counts the "Activo" rows.
        /// </summary>
        private async Task CargarPermisosSqlAsync(SeguridadService service)
        {
            var permisos =
                await service.ObtenerPermisosAsync();

            PermisosSistema.Clear();

            foreach (var permiso in permisos)
            {
                PermisosSistema.Add(new PermisoSistemaView
                {
                    PermisoId = permiso.PermisoId,
                    Modulo = permiso.Modulo,
                    Nombre = permiso.Nombre,
                    Descripcion = permiso.Descripcion,
                    Estado = permiso.Activo ? "Activo" : "Inactivo"
                });
            }
        }

        /// <summary>
        /// Keeps the raw DateTime in FechaAcceso for the "today" KPI, and a formatted copy in Fecha
        /// for display and text search.
        /// </summary>
        private async Task CargarAccesosSqlAsync(SeguridadService service)
        {
            var accesos =
                await service.ObtenerAccesosAsync();

            Accesos.Clear();

            foreach (var acceso in accesos)
            {
                Accesos.Add(new AccesoSistemaView
                {
                    AccesoId = acceso.AccesoId,
                    Usuario = acceso.Usuario,
                    FechaAcceso = acceso.Fecha,
                    Fecha = acceso.Fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
                    IP = acceso.IP,
                    Equipo = acceso.Equipo,
                    Resultado = acceso.Resultado,
                    Detalle = acceso.Detalle
                });
            }
        }

        /// <summary>
        /// Audit rows keep only the formatted date. Searching by date therefore matches the
        /// dd/MM/yyyy HH:mm text; for example, a filter of " 14:" matches events logged during hour
        /// 14.
        /// </summary>
        private async Task CargarAuditoriaSqlAsync(SeguridadService service)
        {
            var auditorias =
                await service.ObtenerAuditoriasAsync();

            Auditorias.Clear();

            foreach (var auditoria in auditorias)
            {
                Auditorias.Add(new AuditoriaSistemaView
                {
                    AuditoriaId = auditoria.AuditoriaId,
                    Usuario = auditoria.Usuario,
                    Modulo = auditoria.Modulo,
                    Accion = auditoria.Accion,
                    Fecha = auditoria.Fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
                    Nivel = auditoria.Nivel,
                    Detalle = auditoria.Detalle
                });
            }
        }

        /// <summary>
        /// The grids show the filtered collections. Those are cleared and refilled in place, never
        /// replaced, so the bindings set here stay valid for the life of the page.
        /// </summary>
        private void ConfigurarDataGrids()
        {
            DataGridHelper.ConfigurarSoloLectura(DgUsuarios);
            DataGridHelper.ConfigurarSoloLectura(DgRoles);
            DataGridHelper.ConfigurarSoloLectura(DgPermisosSistema);
            DataGridHelper.ConfigurarSoloLectura(DgAccesos);
            DataGridHelper.ConfigurarSoloLectura(DgAuditoria);

            DgUsuarios.ItemsSource = UsuariosFiltrados;
            DgRoles.ItemsSource = RolesFiltrados;
            DgPermisosSistema.ItemsSource = PermisosFiltrados;
            DgAccesos.ItemsSource = AccesosFiltrados;
            DgAuditoria.ItemsSource = AuditoriasFiltradas;
        }

        /// <summary>
        /// Rebuilds the combo from role names each time roles change. It selects the first entry
        /// when the list is non-empty and nothing is selected, so the required-role check in
        /// BtnUsuarioGuardar_Click passes by default.
        /// </summary>
        private void CargarCombos()
        {
            CmbUsuarioRol.ItemsSource = Roles.Select(x => x.Nombre).ToList();

            if (CmbUsuarioRol.Items.Count > 0 && CmbUsuarioRol.SelectedIndex < 0)
            {
                CmbUsuarioRol.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Puts all three forms into create mode with their default selections.
        /// </summary>
        private void PrepararFormularios()
        {
            LimpiarUsuario();
            LimpiarRol();
            LimpiarPermiso();
        }

        private static string ObtenerCombo(ComboBox comboBox)
        {
            return FormHelper.GetComboText(comboBox);
        }

        private static void SeleccionarCombo(ComboBox comboBox, string valor)
        {
            FormHelper.SelectComboText(comboBox, valor);
        }

        /// <summary>
        /// Every text search except the numeric id match goes through this one helper, so its
        /// matching rules apply to all filters on the page.
        /// </summary>
        private static bool Contiene(string origen, string filtro)
        {
            return FormHelper.ContainsText(origen, filtro);
        }

        /// <summary>
        /// Called after loads. Runs each of the five filters (each one also refreshes all five
        /// summaries), then the KPIs and the role combo.
        /// </summary>
        private void RefrescarTodo()
        {
            AplicarFiltroUsuarios();
            AplicarFiltroRoles();
            AplicarFiltroPermisos();
            AplicarFiltroAccesos();
            AplicarFiltroAuditoria();
            ActualizarKpis();
            CargarCombos();
        }

        /// <summary>
        /// KPIs count the master collections, not the filtered ones, so search text never changes
        /// them. "Accesos hoy" compares only the date part with DateTime.Today, so an access at
        /// 23:59 yesterday is excluded.
        /// </summary>
        private void ActualizarKpis()
        {
            TxtKpiUsuariosActivos.Text = Usuarios.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
            TxtKpiRolesActivos.Text = Roles.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
            TxtKpiPermisosSistema.Text = PermisosSistema.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
            TxtKpiAccesosHoy.Text = Accesos.Count(x => x.FechaAcceso.Date == DateTime.Today).ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Rewrites all five summaries on every call, so any single filter change keeps every tab's
        /// counts current.
        /// </summary>
        private void ActualizarResumenes()
        {
            TxtResumenUsuarios.Text = $"Mostrando {UsuariosFiltrados.Count} de {Usuarios.Count} usuarios";
            TxtResumenRoles.Text = $"Mostrando {RolesFiltrados.Count} de {Roles.Count} roles";
            TxtResumenPermisos.Text = $"Mostrando {PermisosFiltrados.Count} de {PermisosSistema.Count} permisos";
            TxtResumenAccesos.Text = $"Mostrando {AccesosFiltrados.Count} de {Accesos.Count} accesos";
            TxtResumenAuditoria.Text = $"Mostrando {AuditoriasFiltradas.Count} de {Auditorias.Count} eventos";
        }

        /// <summary>
        /// Writes an audit event through SeguridadService, then mirrors it locally so it shows at
        /// the top of the audit grid without waiting for a reload. If the service call throws, no
        /// local row is added and the exception reaches the caller's catch.
        /// </summary>
        private async Task RegistrarAuditoriaAsync(string modulo, string accion, string nivel, string detalle)
        {
            // The session comes from the root provider, while the service uses its own short-lived
            // scope.
            var session = App.CurrentServices.GetRequiredService<CurrentUserSession>();

            using var scope = App.CurrentServices.CreateScope();

            var service = scope.ServiceProvider.GetRequiredService<SeguridadService>();

            // detalle is stored as valorNuevo. The record id, previous value and IP are sent
            // empty, and the machine name identifies the workstation.
            await service.RegistrarAuditoriaAsync(
                session.UsuarioId,
                modulo,
                accion,
                nivel,
                registroId: string.Empty, valorAnterior: string.Empty, valorNuevo: detalle, ipAddress: string.Empty,
                equipo: Environment.MachineName);

            // The local id is the current maximum plus one: ids 4 and 9 give 10, and an empty list
            // gives 1. Every caller on this page then calls CargarSeguridadSqlAsync, which
            // replaces this row with the stored data when the reload succeeds.
            Auditorias.Insert(0, new AuditoriaSistemaView
            {
                AuditoriaId = Auditorias.Count == 0 ? 1 : Auditorias.Max(x => x.AuditoriaId) + 1,
                Usuario = session.UsuarioLogin,
                Modulo = modulo,
                Accion = accion,
                Fecha = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
                Nivel = nivel,
                Detalle = detalle
            });

            // Only the audit view is refiltered, because the KPIs do not depend on audit rows.
            AplicarFiltroAuditoria();
        }

        /// <summary>
        /// Validation runs in order and stops at the first failure: name, login, role, initial
        /// password (create only), email format, then password policy. A service scope is opened
        /// only after all checks pass.
        /// </summary>
        private async void BtnUsuarioGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtUsuarioNombre.Text))
            {
                MostrarAdvertencia("Debe ingresar el nombre completo.", TxtUsuarioNombre);
                return;
            }

            if (string.IsNullOrWhiteSpace(TxtUsuarioLogin.Text))
            {
                MostrarAdvertencia("Debe ingresar el usuario login.", TxtUsuarioLogin);
                return;
            }

            if (CmbUsuarioRol.SelectedItem == null)
            {
                MessageBox.Show(
                    "Debe seleccionar un rol.",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A blank password is allowed when editing, where it means keeping the current one; a
            // new user must have one.
            if (_usuarioSeleccionado == null && string.IsNullOrWhiteSpace(TxtUsuarioPassword.Password))
            {
                MessageBox.Show(
                    "Debe ingresar una contraseña inicial.",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TxtUsuarioPassword.Focus();
                return;
            }

            // Email is optional. An empty value skips the format check and is saved empty; a
            // non-empty value is trimmed before checking and saving.
            var correo = TxtUsuarioCorreo.Text.Trim();

            if (!string.IsNullOrWhiteSpace(correo) && !EsCorreoValido(correo))
            {
                MostrarAdvertencia("Debe ingresar un correo válido.", TxtUsuarioCorreo);
                return;
            }

            // The policy check runs whenever any password was typed, on both create and edit, and
            // receives the trimmed login for comparison.
            if (!string.IsNullOrEmpty(TxtUsuarioPassword.Password))
            {
                var passwordError = PasswordPolicy.Validate(TxtUsuarioPassword.Password, TxtUsuarioLogin.Text.Trim());
                if (passwordError is not null)
                {
                    MostrarAdvertencia(passwordError, TxtUsuarioPassword);
                    return;
                }
            }

            try
            {
                using var scope =
                    App.CurrentServices.CreateScope();

                var service =
                    scope.ServiceProvider
                        .GetRequiredService<SeguridadService>();

                // Combo items are plain role-name strings from CargarCombos, so ToString yields
                // the name sent to the service.
                var rolSeleccionado =
                    CmbUsuarioRol.SelectedItem?.ToString()
                    ?? string.Empty;

                // Create hashes the password before sending it, and passes a fixed true where
                // update passes the checkbox value.
                if (_usuarioSeleccionado == null)
                {
                    await service.CrearUsuarioAsync(
                        TxtUsuarioNombre.Text.Trim(),
                        TxtUsuarioLogin.Text.Trim(),
                        correo,
                        PasswordHasher.HashPassword(TxtUsuarioPassword.Password),
                        ObtenerCombo(CmbUsuarioEstado),
                        true,
                        rolSeleccionado);

                    await RegistrarAuditoriaAsync("Seguridad", "Crear Usuario", "Usuarios", "Usuario creado: " + TxtUsuarioLogin.Text.Trim());
                }
                else
                {
                    await service.ActualizarUsuarioBasicoAsync(
                        _usuarioSeleccionado.UsuarioId,
                        TxtUsuarioNombre.Text.Trim(),
                        TxtUsuarioLogin.Text.Trim(),
                        correo,
                        ObtenerCombo(CmbUsuarioEstado),
                        ChkUsuarioRequiereCambio.IsChecked == true,
                        rolSeleccionado);

                    // The password is replaced only when one was typed; the hash and true are sent
                    // to ActualizarPasswordAsync.
                    if (!string.IsNullOrWhiteSpace(TxtUsuarioPassword.Password))
                    {
                        await service.ActualizarPasswordAsync(
                            _usuarioSeleccionado.UsuarioId,
                            PasswordHasher.HashPassword(TxtUsuarioPassword.Password),
                            true);
                    }

                    await RegistrarAuditoriaAsync("Seguridad", "Actualizar Usuario", "Usuarios", "Usuario actualizado: " + TxtUsuarioLogin.Text.Trim());
                }

                // The form is reset only after the service calls and the audit succeed. On any
                // exception the catch leaves the form filled so the user can retry.
                LimpiarUsuario();
                await CargarSeguridadSqlAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error al guardar usuario en SQL Server:\n\n" + App.UserSafeError(ex, "Operation"),
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the selected grid row into the form and enters update mode. The password box is
        /// cleared, so leaving it blank keeps the stored password.
        /// </summary>
        private void BtnUsuarioEditar_Click(object sender, RoutedEventArgs e)
        {
            if (DgUsuarios.SelectedItem is not UsuarioSistemaView usuario)
            {
                MessageBox.Show(
                    "Seleccione un usuario para editar.",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            _usuarioSeleccionado = usuario;
            TxtTituloUsuario.Text = "Editar Usuario";
            BtnUsuarioGuardar.Content = "Actualizar";
            TxtUsuarioNombre.Text = usuario.NombreCompleto;
            TxtUsuarioLogin.Text = usuario.UsuarioLogin;
            TxtUsuarioCorreo.Text = usuario.Correo;
            TxtUsuarioPassword.Clear();
            // This works because the combo items are role-name strings, which compare by value.
            CmbUsuarioRol.SelectedItem = usuario.Rol;
            SeleccionarCombo(CmbUsuarioEstado, usuario.Estado);
            ChkUsuarioRequiereCambio.IsChecked = usuario.RequiereCambioPassword;
        }
        /// <summary>
        /// Blocks the selected user after confirmation. The already-blocked check uses the display
        /// Estado string built in CargarUsuariosSqlAsync.
        /// </summary>
        private async void BtnUsuarioBloquear_Click(object sender, RoutedEventArgs e)
        {
            if (DgUsuarios.SelectedItem is not UsuarioSistemaView usuario)
            {
                MessageBox.Show(
                    "Seleccione un usuario para bloquear.",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (usuario.Estado == "Bloqueado")
            {
                MessageBox.Show(
                    "El usuario seleccionado ya está bloqueado.",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var confirmacion = MessageBox.Show(
                "¿Desea bloquear este usuario?\n\n" +
                "Usuario: " + usuario.UsuarioLogin + "\n" +
                "Nombre: " + usuario.NombreCompleto,
                "Confirmar bloqueo",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes cancels without calling the service.
            if (confirmacion != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                using var scope =
                    App.CurrentServices.CreateScope();

                var service =
                    scope.ServiceProvider
                        .GetRequiredService<SeguridadService>();

                await service.BloquearUsuarioAsync(usuario.UsuarioId);

                await RegistrarAuditoriaAsync("Seguridad", "Bloquear Usuario", "Usuarios", "Usuario bloqueado: " + usuario.UsuarioLogin);

                // Resets the user form and reloads, so the grid shows the user as Bloqueado and
                // the KPI drops the user from the active count.
                LimpiarUsuario();
                await CargarSeguridadSqlAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error al bloquear usuario en SQL Server:\n\n" + App.UserSafeError(ex, "Operation"),
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnUsuarioLimpiar_Click(object sender, RoutedEventArgs e)
        {
            LimpiarUsuario();
        }

        /// <summary>
        /// Returns the user form to create mode with defaults: the first role when roles exist, the
        /// first estado, and requires-change checked.
        /// </summary>
        private void LimpiarUsuario()
        {
            _usuarioSeleccionado = null;
            TxtTituloUsuario.Text = "Registro de Usuario";
            BtnUsuarioGuardar.Content = "Guardar";
            TxtUsuarioNombre.Clear();
            TxtUsuarioLogin.Clear();
            TxtUsuarioCorreo.Clear();
            TxtUsuarioPassword.Clear();

            if (CmbUsuarioRol.Items.Count > 0)
            {
                CmbUsuarioRol.SelectedIndex = 0;
            }

            CmbUsuarioEstado.SelectedIndex = 0;
            ChkUsuarioRequiereCambio.IsChecked = true;
            // Clearing the grid selection means Editar and Bloquear need a fresh pick.
            DgUsuarios.SelectedItem = null;
        }

        private void TxtBuscarUsuarios_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltroUsuarios();
        }

        /// <summary>
        /// Rebuilds UsuariosFiltrados from Usuarios, and a blank filter keeps every row. Ids match
        /// as ordinal substrings of their invariant text, so "12" matches ids 12, 112 and 1203; the
        /// other columns use Contiene. The null-conditional chain treats a missing box or text as
        /// an empty filter.
        /// </summary>
        private void AplicarFiltroUsuarios()
        {
            var filtro = TxtBuscarUsuarios?.Text?.Trim() ?? string.Empty;
            UsuariosFiltrados.Clear();

            foreach (var usuario in Usuarios.Where(x =>
                         string.IsNullOrWhiteSpace(filtro)
                         || x.UsuarioId.ToString(CultureInfo.InvariantCulture).Contains(filtro, StringComparison.Ordinal)
                         || Contiene(x.NombreCompleto, filtro)
                         || Contiene(x.UsuarioLogin, filtro)
                         || Contiene(x.Correo, filtro)
                         || Contiene(x.Rol, filtro)
                         || Contiene(x.Estado, filtro)
                         || Contiene(x.UltimoAcceso, filtro)))
            {
                UsuariosFiltrados.Add(usuario);
            }

            ActualizarResumenes();
        }

        /// <summary>
        /// One save path handles both create and update: GuardarRolAsync receives 0 for a new role
        /// or the selected RolId. Only the name must be non-blank.
        /// </summary>
        private async void BtnRolGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtRolNombre.Text))
            {
                MostrarAdvertencia("Debe ingresar el nombre del rol.", TxtRolNombre);
                return;
            }

            try
            {
                using var scope =
                    App.CurrentServices.CreateScope();

                var service =
                    scope.ServiceProvider
                        .GetRequiredService<SeguridadService>();

                var rolId = _rolSeleccionado?.RolId ?? 0;

                await service.GuardarRolAsync(
                    rolId,
                    TxtRolNombre.Text.Trim(),
                    TxtRolDescripcion.Text.Trim(),
                    ObtenerCombo(CmbRolEstado));

                // The action label follows the id: 0 logs "Crear Rol", while editing role 5 logs
                // "Actualizar Rol".
                await RegistrarAuditoriaAsync("Seguridad", rolId == 0 ? "Crear Rol" : "Actualizar Rol", "Roles", "Rol guardado: " + TxtRolNombre.Text.Trim());

                LimpiarRol();
                await CargarSeguridadSqlAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error al guardar rol en SQL Server:\n\n" + App.UserSafeError(ex, "Operation"),
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Enters role update mode and copies the row into the form; the tipo and estado combos are
        /// selected by text through FormHelper.
        /// </summary>
        private void BtnRolEditar_Click(object sender, RoutedEventArgs e)
        {
            if (DgRoles.SelectedItem is not RolSistemaView rol)
            {
                MessageBox.Show(
                    "Seleccione un rol para editar.",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            _rolSeleccionado = rol;
            TxtTituloRol.Text = "Editar Rol";
            BtnRolGuardar.Content = "Actualizar";
            TxtRolNombre.Text = rol.Nombre;
            TxtRolDescripcion.Text = rol.Descripcion;
            SeleccionarCombo(CmbRolTipo, rol.Tipo);
            SeleccionarCombo(CmbRolEstado, rol.Estado);
        }
        /// <summary>
        /// Deactivates the selected role after confirmation. A role already shown as "Inactivo" is
        /// rejected before the dialog appears.
        /// </summary>
        private async void BtnRolDesactivar_Click(object sender, RoutedEventArgs e)
        {
            if (DgRoles.SelectedItem is not RolSistemaView rol)
            {
                MessageBox.Show(
                    "Seleccione un rol para desactivar.",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (rol.Estado == "Inactivo")
            {
                MessageBox.Show(
                    "El rol seleccionado ya está inactivo.",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var confirmacion = MessageBox.Show(
                "¿Desea desactivar este rol?\n\nRol: " + rol.Nombre,
                "Confirmar desactivación",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirmacion != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                using var scope =
                    App.CurrentServices.CreateScope();

                var service =
                    scope.ServiceProvider
                        .GetRequiredService<SeguridadService>();

                // On success the form is reset and the data reloaded; on failure the catch shows
                // the error and the grid keeps its old state.
                await service.DesactivarRolAsync(rol.RolId);

                await RegistrarAuditoriaAsync("Seguridad", "Desactivar Rol", "Roles", "Rol desactivado: " + rol.Nombre);

                LimpiarRol();
                await CargarSeguridadSqlAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error al desactivar rol en SQL Server:\n\n" + App.UserSafeError(ex, "Operation"),
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnRolLimpiar_Click(object sender, RoutedEventArgs e)
        {
            LimpiarRol();
        }

        /// <summary>
        /// Returns the role form to create mode, with both combos on their first item.
        /// </summary>
        private void LimpiarRol()
        {
            _rolSeleccionado = null;
            TxtTituloRol.Text = "Registro de Rol";
            BtnRolGuardar.Content = "Guardar";
            TxtRolNombre.Clear();
            TxtRolDescripcion.Clear();
            CmbRolTipo.SelectedIndex = 0;
            CmbRolEstado.SelectedIndex = 0;
            DgRoles.SelectedItem = null;
        }

        private void TxtBuscarRoles_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltroRoles();
        }

        /// <summary>
        /// Uses the same matching as AplicarFiltroUsuarios, over id, name, description, type and
        /// state.
        /// </summary>
        private void AplicarFiltroRoles()
        {
            var filtro = TxtBuscarRoles?.Text?.Trim() ?? string.Empty;
            RolesFiltrados.Clear();

            foreach (var rol in Roles.Where(x =>
                         string.IsNullOrWhiteSpace(filtro)
                         || x.RolId.ToString(CultureInfo.InvariantCulture).Contains(filtro, StringComparison.Ordinal)
                         || Contiene(x.Nombre, filtro)
                         || Contiene(x.Descripcion, filtro)
                         || Contiene(x.Tipo, filtro)
                         || Contiene(x.Estado, filtro)))
            {
                RolesFiltrados.Add(rol);
            }

            ActualizarResumenes();
        }

        /// <summary>
        /// A module must be selected and a name entered before saving. The service receives the
        /// module and state as combo text.
        /// </summary>
        private async void BtnPermisoGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (CmbPermisoModulo.SelectedItem == null)
            {
                MessageBox.Show(
                    "Debe seleccionar el módulo.",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(TxtPermisoNombre.Text))
            {
                MostrarAdvertencia("Debe ingresar el nombre del permiso.", TxtPermisoNombre);
                return;
            }
            try
            {
                using var scope =
                    App.CurrentServices.CreateScope();

                var service =
                    scope.ServiceProvider
                        .GetRequiredService<SeguridadService>();

                // Is 0 when no permission is selected, which also picks the "Crear Permiso" audit
                // label.
                var permisoId = _permisoSeleccionado?.PermisoId ?? 0;

                await service.GuardarPermisoAsync(
                    permisoId,
                    ObtenerCombo(CmbPermisoModulo),
                    TxtPermisoNombre.Text.Trim(),
                    TxtPermisoDescripcion.Text.Trim(),
                    ObtenerCombo(CmbPermisoEstado));

                await RegistrarAuditoriaAsync("Seguridad", permisoId == 0 ? "Crear Permiso" : "Actualizar Permiso", "Permisos", "Permiso guardado: " + TxtPermisoNombre.Text.Trim());

                LimpiarPermiso();
                await CargarSeguridadSqlAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error al guardar permiso en SQL Server:\n\n" + App.UserSafeError(ex, "Operation"),
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnPermisoLimpiar_Click(object sender, RoutedEventArgs e)
        {
            LimpiarPermiso();
        }

        /// <summary>
        /// Resets the permission form: first module, first state and empty text boxes.
        /// </summary>
        private void LimpiarPermiso()
        {
            _permisoSeleccionado = null;
            TxtTituloPermiso.Text = "Registro de Permiso";
            BtnPermisoGuardar.Content = "Guardar";
            CmbPermisoModulo.SelectedIndex = 0;
            TxtPermisoNombre.Clear();
            TxtPermisoDescripcion.Clear();
            CmbPermisoEstado.SelectedIndex = 0;
            DgPermisosSistema.SelectedItem = null;
        }

        private void TxtBuscarPermisos_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltroPermisos();
        }

        /// <summary>
        /// Uses the same filter pattern over id, module, name, description and state.
        /// </summary>
        private void AplicarFiltroPermisos()
        {
            var filtro = TxtBuscarPermisos?.Text?.Trim() ?? string.Empty;
            PermisosFiltrados.Clear();

            foreach (var permiso in PermisosSistema.Where(x =>
                         string.IsNullOrWhiteSpace(filtro)
                         || x.PermisoId.ToString(CultureInfo.InvariantCulture).Contains(filtro, StringComparison.Ordinal)
                         || Contiene(x.Modulo, filtro)
                         || Contiene(x.Nombre, filtro)
                         || Contiene(x.Descripcion, filtro)
                         || Contiene(x.Estado, filtro)))
            {
                PermisosFiltrados.Add(permiso);
            }

            ActualizarResumenes();
        }

        private void TxtBuscarAccesos_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltroAccesos();
        }

        /// <summary>
        /// Matches on the formatted Fecha text rather than FechaAcceso, so date searches follow the
        /// dd/MM/yyyy HH:mm layout.
        /// </summary>
        private void AplicarFiltroAccesos()
        {
            var filtro = TxtBuscarAccesos?.Text?.Trim() ?? string.Empty;
            AccesosFiltrados.Clear();

            foreach (var acceso in Accesos.Where(x =>
                         string.IsNullOrWhiteSpace(filtro)
                         || x.AccesoId.ToString(CultureInfo.InvariantCulture).Contains(filtro, StringComparison.Ordinal)
                         || Contiene(x.Usuario, filtro)
                         || Contiene(x.Fecha, filtro)
                         || Contiene(x.IP, filtro)
                         || Contiene(x.Equipo, filtro)
                         || Contiene(x.Resultado, filtro)
                         || Contiene(x.Detalle, filtro)))
            {
                AccesosFiltrados.Add(acceso);
            }

            ActualizarResumenes();
        }

        private void TxtBuscarAuditoria_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltroAuditoria();
        }

        /// <summary>
        /// RegistrarAuditoriaAsync also calls this, so a new local audit row respects the current
        /// search text.
        /// </summary>
        private void AplicarFiltroAuditoria()
        {
            var filtro = TxtBuscarAuditoria?.Text?.Trim() ?? string.Empty;
            AuditoriasFiltradas.Clear();

            foreach (var auditoria in Auditorias.Where(x =>
                         string.IsNullOrWhiteSpace(filtro)
                         || x.AuditoriaId.ToString(CultureInfo.InvariantCulture).Contains(filtro, StringComparison.Ordinal)
                         || Contiene(x.Usuario, filtro)
                         || Contiene(x.Modulo, filtro)
                         || Contiene(x.Accion, filtro)
                         || Contiene(x.Fecha, filtro)
                         || Contiene(x.Nivel, filtro)
                         || Contiene(x.Detalle, filtro)))
            {
                AuditoriasFiltradas.Add(auditoria);
            }

            ActualizarResumenes();
        }

        /// <summary>
        /// Focus moves to the offending control after the dialog closes, since MessageBox.Show
        /// blocks until it is dismissed.
        /// </summary>
        private static void MostrarAdvertencia(string mensaje, Control control)
        {
            MessageBox.Show(
                mensaje,
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            control.Focus();
        }

        /// <summary>
        /// MailAddress parsing alone also accepts a display name followed by an angle-bracketed
        /// address. Its Address property then holds only the bracketed part, so the
        /// case-insensitive comparison with the full input fails and that form is rejected. Any
        /// parse exception returns false.
        /// </summary>
        private static bool EsCorreoValido(string correo)
        {
            try
            {
                var address = new System.Net.Mail.MailAddress(correo);
                return address.Address.Equals(correo, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
