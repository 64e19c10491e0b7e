/*
 * Renders one chosen screen of the application to a PNG file without opening a window, using a
 * working database in the temp directory instead of the real one. Run points App at that database
 * and a license, loads the business settings and demo members, then dispatches on the view name.
 * Some names copy a PNG made by the credential, ticket or share-image generators; most build a
 * view or window, seed only the data it needs and pass it to Render. Render wraps the element in a
 * fixed-size Border with the "Bg" brush, runs layout and encodes one 96 DPI frame. Several seeds
 * check for existing rows first, since the temp database survives between runs.
 */
using System;
using System.IO;
using System.Linq;
using Dordevex.App.Views;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>
/// Renderiza las vistas principales a PNG para validar visualmente, sin mostrar ventana.
/// </summary>
internal static class ScreenshotTool
{
    /// <summary>
    /// Renderiza la vista principal: vista “bienvenida” (pantalla de lectura) o “acceso”
    /// (con resultado mock). El fondo copia el Bg de App.xaml.
    /// </summary>
    public static void Run(string ruta, string vista = "bienvenida", string extra = "")
    {
        // Base de datos de trabajo (de los seeds) — no usa la real, para no mezclar datos.
        App.UseDb(new Database(Path.Combine(Path.GetTempPath(), "dordevex_shot")));
        // UseDb must come first and Initialize must run before any repository below touches
        // App.Db.
        App.Db!.Initialize();
        // Loaded here so views built below see the stored business settings; the seed helpers that
        // rewrite those settings call Negocio.Cargar again afterwards.
        Negocio.Cargar(App.Db);
        // La captura de pruebas evalúa vencimientos; evita que el cronómetro del demo expire
        // la licencia y deje a la pantalla en modo PAUSADO.
        App.UseLicense(Licencia.Crear(Path.Combine(Path.GetTempPath(), "dordevex_lic_shot"), 15));
        // idActivo is evaluated for the default access screen and idVencido for "vencido", both
        // after the switch at the end of Run.
        var (idActivo, idVencido) = DemoSeed.Asegurar(App.Db);

        // The four names checked before the switch get their image from a generator rather than
        // from Render, so each copies the generated file to ruta and returns early.
        if (vista == "credencial-muestra")
        {
            // Revisión comercial: la «vista previa» del diseño en vivo —logo, nombre, ejemplo visual,
            // códigos y la nota que el cliente verá—.
            SeedNegocioSoloMarca();
            // GuardarMuestraPng hands back the path of the PNG it wrote, and CopiarPng copies that
            // file over ruta.
            CopiarPng(new CredencialPrinter().GuardarMuestraPng(
                          CredencialPrinter.Muestra(), PlantillaCredencial.Color, true, 4), ruta);
            return;
        }

        if (vista == "credencial-whatsapp")
        {
            // Sección «Compartir por WhatsApp» de configuración: el PNG vertical listo para mandar.
            SeedNegocioSoloMarca();
            // The name and code are passed directly, with no database lookup; the returned path is
            // copied like the credential samples.
            CopiarPng(WhatsAppQr.GenerarImagenVertical("ANA SOFÍA MÁRQUEZ", "A1B2C3D4E5"), ruta);
            return;
        }

        if (vista == "credencial-largo")
        {
            // El mismo diseño con un nombre largo, para validar que ajusta sin tapar badges/QR y que
            // no atropella la nota (la que el cliente personaliza).
            SeedNegocioSoloMarca();
            // Same call as the sample view, but with an explicit DatosCredencial carrying a long
            // name and false instead of true as the third argument.
            CopiarPng(new CredencialPrinter().GuardarMuestraPng(
                          new CredencialPrinter.DatosCredencial(
                              "MARÍA GUADALUPE HERNÁNDEZ MARTÍNEZ", "A1B2C3D4E5", null, ""),
                          PlantillaCredencial.Color, false, 4), ruta);
            return;
        }

        if (vista == "ticket-pos")
        {
            // Ticket POS de 58 mm térmico: nombre del negocio, folio/fecha/cliente, renglones con
            // cantidad × precio = importe, total y el mensaje final.
            SeedNegocioDemo();
            // Three lines of quantity and unit price; if each Importe is quantity times price, as
            // the comment above states, the sum is 2×20 + 1×35 + 3×45 = 40 + 35 + 135 = 210.
            var items = new[]
            {
                new TicketPrinter.Renglon("Agua 600ml", 2, 20m),
                new TicketPrinter.Renglon("Electrolito naranja", 1, 35m),
                new TicketPrinter.Renglon("Barra de proteína chocolate", 3, 45m)
            };
            // The total is summed from the lines, so it stays consistent with them when items are
            // changed.
            var total = items.Sum(i => i.Importe);
            // The closing message is passed as an argument here instead of being read from
            // settings.
            CopiarPng(new TicketPrinter(App.Db!).GuardarMuestraPng(
                          new TicketPrinter.DatosTicket("2048", DateTime.Now, null, "Venta",
                                                        total, "Efectivo", null, items),
                          58, "¡Gracias por tu preferencia!", true, 2), ruta);
            return;
        }

        // Each case seeds what it needs, renders and returns; a name that matches no case falls
        // through to the access screen after the switch.
        switch (vista)
        {
            case "socio":
                // Alta de socio: el formulario vacío.
                Render(new NuevoSocioView(), 720, 700, ruta);
                return;
            case "cobros":
                Render(new CobrosView(), 860, 580, ruta);
                return;
            case "login":
                // Windows go through RenderWindow, which lifts out their content so it can be
                // placed in the capture Border.
                RenderWindow(new LoginWindow(), 420, 470, ruta);
                return;
            case "activar":
                RenderWindow(new ActivacionWindow(false), 500, 600, ruta);
                return;
            case "cambiar":
                // Sets AppSession.Current before the window is constructed, so anything it reads
                // from the session at construction is already there; most later cases repeat this
                // login before building their view.
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                RenderWindow(new CambiarCredencialesWindow(), 440, 520, ruta);
                return;
            case "dashboard":
                // Report demo data is written before the view is created, so whatever it loads
                // when built includes those rows.
                DemoSeed.SeedReportesDemo(App.Db!);
                Render(new DashboardView(), 1440, 810, ruta);
                return;
            case "detalle":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                DemoSeed.SeedReportesDemo(App.Db!);
                // Mismo origen que la ventana real (ReporteRepository.IngresosDetalle) y el
                // encabezado “Ingresos · últimos 30 días”.
                var repD = new Data.ReporteRepository(App.Db!);
                // Range runs from midnight 30 days before today to midnight today, matching the
                // header text below.
                var detalleIng = repD.IngresosDetalle(DateTime.Today.AddDays(-30), DateTime.Today);
                // Each payment becomes one row: payer as main text, time, concept and method as
                // secondary text, the amount as currency with no decimals, and the brush looked up
                // under the "Ok" resource key.
                var filasShot = detalleIng.Select(p => new DetalleWindow.Fila
                {
                    Principal = p.Quien,
                    Secundario = $"{p.Fecha:dd/MM HH:mm} · {p.Concepto} · {p.Metodo}",
                    Valor = p.Monto.ToString("C0"),
                    ValorColor = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Ok"]
                }).ToList();
                const string encShotIng = "Ingresos · últimos 30 días";
                // The subtitle counts the rows and sums their amounts, so payments of 500, 200 and
                // 60 give "3 movimiento(s)" and a total of 760.
                RenderWindow(DetalleWindow.ParaShot(encShotIng,
                    $"{detalleIng.Count} movimiento(s) · {detalleIng.Sum(p => p.Monto):C0}", filasShot),
                    600, 720, ruta);
                return;
            case "checador":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                // The "modulo.horarios" setting is turned on before the view is created, as in the
                // other attendance and timesheet cases.
                new Data.ConfigRepository(App.Db!).Set("modulo.horarios", "1");
                // Employees and their check-ins are only seeded when none exist, so later runs
                // reuse the first run's rows.
                SeedEmpleadosDemo();
                Render(new ChecadorView(), 1040, 720, ruta);
                return;
            case "asistencia":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                new Data.ConfigRepository(App.Db!).Set("modulo.horarios", "1");
                SeedEmpleadosDemo();
                var asis = new AsistenciaView();
                // The two attendance cases differ only in the method called before rendering: the
                // employee list here, hours in the next case.
                asis.MostrarEmpleadosParaShot();
                Render(asis, 1120, 760, ruta);
                return;
            case "asistencia-horas":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                new Data.ConfigRepository(App.Db!).Set("modulo.horarios", "1");
                SeedEmpleadosDemo();
                var asisH = new AsistenciaView();
                asisH.MostrarHorasParaShot();
                Render(asisH, 1120, 760, ruta);
                return;
            case "timesheet":
                // El timesheet de un empleado (últimos 7 días), aquí para el 3er empleado de la lista.
                new Data.ConfigRepository(App.Db!).Set("modulo.horarios", "1");
                SeedEmpleadosDemo();
                // Same index into the same Listar(true) call the seeder uses, so it picks the
                // employee given an entry 8 hours ago and an exit 1 hour ago; fewer than three
                // employees would make this index fail.
                var eH = new Data.EmpleadoRepository(App.Db!).Listar(true)[2];
                // Today minus 6 days through today spans seven calendar days, today included.
                var filasH = new Data.ChecadaRepository(App.Db!)
                    .TimesheetDe(eH.Id, DateTime.Today.AddDays(-6), DateTime.Today)
                    .Select(d =>
                    {
                        // Hours show as truncated TotalHours plus the minute part, so 7 h 30 min
                        // gives "7h 30m" and 31 h 5 min gives "31h 05m", not capped at 24; open
                        // days add a warning suffix and use the "Warn" brush instead of "Ok".
                        var fila = new DetalleWindow.Fila
                        {
                            Principal = d.Dia.ToString("dddd dd/MM/yyyy"),
                            Secundario = d.Turnos,
                            Valor = $"{(int)d.Horas.TotalHours}h {d.Horas.Minutes:00}m" + (d.Abierto ? "  · ⚠ abierto" : ""),
                            ValorColor = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[d.Abierto ? "Warn" : "Ok"]
                        };
                        return fila;
                    }).ToList();
                // The header uses the selected employee's full name; the subtitle is fixed text.
                RenderWindow(DetalleWindow.ParaShot($"Horas · {eH.NombreCompleto}",
                    "Últimos 7 días", filasH), 600, 500, ruta);
                return;
            case "socios":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                DemoSeed.Asegurar(App.Db!);
                DemoSeed.SeedReportesDemo(App.Db!);
                var sv = new SociosView();
                // Un socio seleccionado muestra los botones condicionados al estado del último plan.
                sv.DemoSeleccion();
                Render(sv, 1040, 1180, ruta);
                return;
            case "shell":
                // El shell completo de la ventana principal.
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                SeedNegocioDemo();
                DemoSeed.SeedReportesDemo(App.Db!);
                RenderWindow(new MainWindow(), 1320, 820, ruta);
                return;
            case "usuarios":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                // The name is checked before adding, so repeated runs against the persistent
                // database keep a single "RECEPCION" user.
                if (!new UsuarioRepository(App.Db!).ExisteNombre("RECEPCION"))
                    new UsuarioRepository(App.Db!).Add("RECEPCION", "1234", RolUsuario.Trabajador);
                Render(new UsuariosView(), 940, 620, ruta);
                return;
            case "planes":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                var planesRepoS = new PlanRepository(App.Db!);
                // Each sample plan is added only when no plan of that access or validity kind
                // exists, so the view always has one of each to select and reruns add nothing.
                if (!planesRepoS.Todos().Any(p => p.Acceso == TipoAcceso.Horario))
                    planesRepoS.Add(new Plan { Nombre = "Natación matutina", DiasVigencia = 30, Precio = 650, Acceso = TipoAcceso.Horario, Dias = 31, HoraInicio = "06:00", HoraFin = "08:00" });
                if (!planesRepoS.Todos().Any(p => p.Vigencia == TipoVigencia.Meses))
                    planesRepoS.Add(new Plan { Nombre = "Plan mensual", Vigencia = TipoVigencia.Meses, MesesVigencia = 1, Precio = 500 });
                // Un plan de Inscripción de ejemplo.
                if (!planesRepoS.Todos().Any(p => p.Vigencia == TipoVigencia.Cargo))
                    planesRepoS.Add(new Plan { Nombre = "Inscripción", Vigencia = TipoVigencia.Cargo, Precio = 200 });
                var planesVista = new PlanesView();
                // extra picks the selection: "mes" and "cargo" call their own method, and any
                // other value, including the empty default, calls SeleccionarConHorario.
                if (extra == "mes") planesVista.SeleccionarMesCalendario();
                else if (extra == "cargo") planesVista.SeleccionarCargo();
                else planesVista.SeleccionarConHorario();
                Render(planesVista, 940, 1040, ruta);
                return;
            case "porcobrar":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                DemoSeed.Asegurar(App.Db!);
                var socRepoPC = new SocioRepository(App.Db!);
                // Seeded only once, so repeated runs against the persistent database show no
                // duplicate rows.
                if (socRepoPC.Buscar("LUCÍA TORRES").Count == 0)
                {
                    // The value returned by Add is what CrearConFechas receives as the member.
                    var lucia = socRepoPC.Add(new Socio { Nombre = "LUCÍA", ApellidoPaterno = "TORRES", Telefono = "4461112233", CreatedBy = 1 });
                    // First active plan; First throws when Activos returns nothing, so this case
                    // depends on plans already being present.
                    var planPC = new PlanRepository(App.Db!).Activos().First();
                    // Starting 27 days ago and ending 3 days ahead gives a 30-day span that is
                    // still active but close to its end.
                    new MembresiaRepository(App.Db!).CrearConFechas(lucia, planPC.Id, DateTime.Today.AddDays(-27), DateTime.Today.AddDays(3), EstadoMembresia.Activa, 1);   // por vencer en 3 días
                }
                Render(new PorCobrarView(), 1040, 560, ruta);
                return;
            case "correcciones":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                var socRepoC = new SocioRepository(App.Db!);
                // Seeded only once, so repeated runs against the persistent database show no
                // duplicate rows.
                if (socRepoC.Buscar("JUAN PÉREZ").Count == 0)
                {
                    var memRepo = new MembresiaRepository(App.Db!);
                    var pagRepo = new PagoRepository(App.Db!);
                    var plan = new PlanRepository(App.Db!).Activos().First();
                    long idSoc = socRepoC.Add(new Socio { Nombre = "JUAN", ApellidoPaterno = "PÉREZ", CreatedBy = 1 });
                    // Renovación que SÍ registra su pago:
                    long idMem = memRepo.Renovar(idSoc, plan, 1).Item1;
                    // Renovar returns a tuple whose first item is used as the membership id; the
                    // payment is linked to both member and membership, for the plan's price.
                    pagRepo.Registrar(idSoc, idMem, plan.Precio, MetodoPago.Efectivo, $"Renovación {plan.Nombre}", 1);
                    // Una visita, para que filtre también por tipo de pago VISITA.
                    pagRepo.Registrar(null, null, 60, MetodoPago.Efectivo, "Visita/servicio: Visita", 1);   // visita
                    // The product starts with stock 24; the sale below sells 2 of it at 20 each.
                    var prodAgua = new ProductoRepository(App.Db!).Add(new Producto { Nombre = "Agua", Precio = 20, Stock = 24 });
                    new VentaRepository(App.Db!).Registrar(new[] { new VentaItem { ProductoId = prodAgua, Nombre = "Agua", PrecioUnit = 20, Cantidad = 2 } }, MetodoPago.Efectivo, 1);
                    // dos accesos del socio de la renovación
                    var accRepo = new AccesoRepository(App.Db!);
                    // Two identical allowed RFID accesses are recorded for the same member.
                    accRepo.Registrar(idSoc, TipoCredencial.Rfid, ResultadoAcceso.Permitido);
                    accRepo.Registrar(idSoc, TipoCredencial.Rfid, ResultadoAcceso.Permitido);
                }
                Render(new CorreccionesView(), 1240, 720, ruta);         // más alto: quepa la tabla completa
                return;
            case "apariencia":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                Render(new AparienciaView(), 800, 620, ruta);
                return;
            case "negocio":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                SeedNegocioDemo();
                Render(new NegocioView(), 900, 620, ruta);
                return;
            case "credenciales":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                SeedNegocioDemo();
                Render(new CredencialesView(), 1200, 780, ruta);
                return;
            case "lector":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                Render(new LectorView(), 900, 700, ruta);
                return;
            case "respaldo":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                App.Db!.Backup();                    // deja al menos un respaldo en la lista
                Render(new RespaldoView(), 900, 760, ruta);
                return;
            case "venta":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                // Products are only added when the catalog is empty.
                SeedProductosDemo();
                Render(new VentaView(), 1200, 720, ruta);
                return;
            case "productos":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                SeedProductosDemo();
                Render(new ProductosView(), 1040, 620, ruta);
                return;
            case "ticket":
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                SeedNegocioDemo();
                // Imprimir activo para ver el aviso de impresora predeterminada.
                new Data.ConfigRepository(App.Db!).Set("ticket.imprimir", "1");
                Render(new TicketView(), 1000, 1060, ruta);
                return;
            case "claro":
                // Tema claro: revisión rápida del tablero.
                AppSession.Current = new UsuarioRepository(App.Db!).Login("admin", "admin");
                // The theme is applied before the view is built, and Render looks up "Bg" after
                // this call, so any change it makes to that resource shows in the background too.
                Tema.Aplicar("Claro", null);
                DemoSeed.SeedReportesDemo(App.Db!);
                Render(new DashboardView(), 1120, 800, ruta);
                return;
            case "sociopantalla":
                // Pantalla del cliente con el resultado del socio activo: la vista completa que el
                // cliente ve cuando algo pasa en el lector.
                SeedNegocioDemo();
                // Only the first id of the demo seed is used here, the active member.
                var idAct = DemoSeed.Asegurar(App.Db!).Item1;
                var socPanel = new SocioScreenView();
                // The evaluated result is passed to Mostrar; without this call the view stays in
                // the free state shown by the next case.
                socPanel.Mostrar(new MembresiaRepository(App.Db!).Evaluar(idAct));
                Render(socPanel, 1280, 800, ruta);
                return;
            case "sociopantalla_idle":
                // La estación libre.
                SeedNegocioDemo();
                Render(new SocioScreenView(), 1280, 800, ruta);
                return;
        }

        // Reached by "vencido", "desconocido", "idle", "acceso" and every other name not handled
        // above, including the default "bienvenida".
        var acceso = new AccesoView();
        if (vista == "vencido")
        {
            // The expired member goes through the same evaluation as a real read.
            acceso.MostrarParaCaptura(new MembresiaRepository(App.Db!).Evaluar(idVencido));
        }
        else if (vista == "desconocido")
        {
            // The unknown-credential result is built by hand, with no database lookup.
            acceso.MostrarParaCaptura(new EvalAcceso { Resultado = ResultadoAcceso.Desconocido,
                Mensaje = "Credencial no reconocida" });
        }
        else if (vista != "idle" && vista != "acceso")
        {
            // Any remaining name, including "bienvenida" and misspelled names, shows the active
            // member's evaluation.
            acceso.MostrarParaCaptura(new MembresiaRepository(App.Db!).Evaluar(idActivo));
        }
        // "idle" / "acceso" → pantalla en modo recibiendo, sin resultado.
        Render(acceso, 1300, 800, ruta);
    }

    /// <summary>Renderiza una ventana (Window) reutilizando su contenido embebido.</summary>
    private static void RenderWindow(System.Windows.Window win, int w, int h, string ruta)
    {
        // A WPF element can have only one logical parent; taking the content and clearing
        // win.Content frees it so Render can set it as the Border's Child. The window itself is
        // never shown.
        System.Windows.UIElement content = (System.Windows.UIElement)win.Content!;
        win.Content = null;
        Render(content, w, h, ruta);
    }

    private static void SeedProductosDemo()
    {
        var repo = new ProductoRepository(App.Db!);
        // Returns as soon as any product exists, so the six demo products only go into an empty
        // catalog.
        if (repo.Todos().Count > 0) return;
        repo.Add(new Producto { Nombre = "Agua 600ml", Precio = 20, Stock = 24 });
        repo.Add(new Producto { Nombre = "Electrolitos", Precio = 35, Stock = 12 });
        repo.Add(new Producto { Nombre = "Scoop proteína", Precio = 50, Stock = 8 });
        repo.Add(new Producto { Nombre = "Barra energética", Precio = 30, Stock = 15 });
        repo.Add(new Producto { Nombre = "Renta de toalla", Precio = 15, Stock = 0 });
        repo.Add(new Producto { Nombre = "Guantes", Precio = 250, Stock = 4 });
    }

    private static void SeedEmpleadosDemo()
    {
        var repo = new EmpleadoRepository(App.Db!);
        if (repo.Listar(false).Count > 0) return;
        // Falls back to id 1 when no session is active, as in the timesheet case, which does not
        // log in.
        long adminId = AppSession.Current?.Id ?? 1;
        var creds = new EmpleadoCredencialRepository(App.Db!);
        var chec = new ChecadaRepository(App.Db!);
        // 4 empleados con código asignado (la demo del checador tiene material para escanear).
        (string nom, string ape, string puesto)[] lista =
        {
            ("LAURA", "MÉNDEZ", "ENTRENADORA"),
            ("DIEGO", "SOTO", "COACH"),
            ("PAOLA", "RUIZ", "RECEPCIÓN"),
            ("MARIO", "GARZA", "MANTENIMIENTO")
        };
        // Each employee gets a generated code right after being created.
        foreach (var l in lista)
        {
            long id = repo.Add(new Empleado { Nombre = l.nom, ApellidoPaterno = l.ape, Puesto = l.puesto, CreatedBy = adminId });
            creds.GenerarYAsignarCodigo(id);
        }
        // Una adentro (checada de entrada hace 2 h), una con entrada y salida ya hechas.
        var emps = repo.Listar(true);
        // Reads the list back with Listar(true): the first employee entered 2 hours ago and is
        // still inside, the second worked from 6 to 2 hours ago (4 h), the third from 8 to 1 hour
        // ago (7 h).
        chec.AgregarManual(emps[0].Id, TipoChecada.Entrada, DateTime.Now.AddHours(-2), adminId, null);
        chec.AgregarManual(emps[1].Id, TipoChecada.Entrada, DateTime.Now.AddHours(-6), adminId, null);
        chec.AgregarManual(emps[1].Id, TipoChecada.Salida, DateTime.Now.AddHours(-2), adminId, null);
        // Otra con entrada hace 8 h y salida hace 1 h.
        chec.AgregarManual(emps[2].Id, TipoChecada.Entrada, DateTime.Now.AddHours(-8), adminId, null);
        chec.AgregarManual(emps[2].Id, TipoChecada.Salida, DateTime.Now.AddHours(-1), adminId, null);
    }

    private static void SeedNegocioDemo()
    {
        var cfg = new ConfigRepository(App.Db!);
        cfg.Set("negocio.nombre", "Gimnasio Titán");
        cfg.Set("negocio.direccion", "Av. Juárez 123, Centro");
        cfg.Set("negocio.telefono", "446 123 4567");
        cfg.Set("negocio.correo", "hola@gimnasio-demo.example");
        // The logo is written next to the database file, in the temp directory set up in Run, and
        // its path is stored as the setting.
        cfg.Set("negocio.logo", CrearLogoDemo(Path.GetDirectoryName(App.Db.DbPath)!));
        Negocio.Cargar(App.Db!);
    }

    /// <summary>Datos mínimos para la revisión de las credenciales: solo marca (nombre + logo), sin la
    /// dirección/teléfono/correo de relleno que el «seed completo» traería.</summary>
    private static void SeedNegocioSoloMarca()
    {
        var cfg = new ConfigRepository(App.Db!);
        cfg.Set("negocio.nombre", "Gimnasio Titán");
        // Empty values overwrite contact details left by an earlier full seed in the same
        // persistent database, so they cannot show on the credential captures.
        cfg.Set("negocio.direccion", "");
        cfg.Set("negocio.telefono", "");
        cfg.Set("negocio.correo", "");
        cfg.Set("negocio.rfc", "");
        cfg.Set("negocio.logo", CrearLogoDemo(Path.GetDirectoryName(App.Db.DbPath)!));
        Negocio.Cargar(App.Db!);
    }

    /// <summary>Genera un logo PNG de marca (cuadrado redondeado con “T”) en el directorio indicado.</summary>
    private static string CrearLogoDemo(string dir)
    {
        var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#8b7cf6");
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRoundedRectangle(new System.Windows.Media.SolidColorBrush(color), null,
                new System.Windows.Rect(0, 0, 220, 220), 40, 40);
            var ft = new System.Windows.Media.FormattedText("T",
                System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface("Consolas"), 150, System.Windows.Media.Brushes.White, 1.0);
            // Centers the letter in the square: for text 90 units wide, x = (220 − 90) / 2 = 65; y
            // works the same with the height.
            dc.DrawText(ft, new System.Windows.Point((220 - ft.Width) / 2, (220 - ft.Height) / 2));
        }
        // 220×220 pixels at 96 DPI, so the drawing's units map one to one onto pixels.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(220, 220, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        // The file name is fixed, so each run overwrites the previous logo.
        var ruta = Path.Combine(dir, "logo_demo.png");
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // The using declaration disposes the stream when the method exits, after Save, closing the
        // file.
        using var fs = File.Create(ruta);
        enc.Save(fs);
        return ruta;
    }

    /// <summary>
    /// overwrite: true replaces any file already at destino.
    /// </summary>
    private static void CopiarPng(string origen, string destino) =>
        File.Copy(origen, destino, overwrite: true);

    private static void Render(System.Windows.UIElement vista, int w, int h, string ruta)
    {
        // The Border's fixed size sets the output size, and its background fills whatever the view
        // leaves transparent.
        var border = new System.Windows.Controls.Border
        {
            Width = w,
            Height = h,
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Bg"],
            Child = vista
        };
        var size = new System.Windows.Size(w, h);
        // The element is not inside a shown window, so layout runs by hand; without Measure and
        // Arrange it keeps zero size and renders blank.
        border.Measure(size);
        border.Arrange(new System.Windows.Rect(size));
        border.UpdateLayout();

        // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly w×h pixels.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(border);

        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // File.Create truncates any existing file at ruta before the PNG is written.
        using var fs = File.Create(ruta);
        enc.Save(fs);
    }
}
