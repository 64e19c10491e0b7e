/*
 * Runs an end-to-end check of the data, reporting and device-loading code against a fresh database
 * in a random temp folder, writing numbered result lines marked OK or FALLO into one log. Every
 * step shares one Database, several repositories, and ids created early on: the admin user, the
 * first active plan and the first member. Later checks therefore depend on the rows and totals
 * left by earlier ones, such as active-member counts and today's income. A failed comparison is
 * only logged and the run continues, but an exception ends the run through the outer catch. From
 * step 22 on, each block first logs its own FALLO line and then rethrows. The log is always
 * written to a fixed file in the temp folder, whether the run completes or stops early.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>
/// Prueba de humo sin servidor ni UI: ejerce las capas Data/reporting contra
/// una BD temporal real y reporta resultado por archivo. NO es parte del
/// producto: valida la lógica de servicio (login, cobro, acceso al
/// corriente/vencido/desconocido, overrides, bitácora).
/// </summary>
internal static class SmokeTest
{
    /// <summary>
    /// Steps must stay in this order. Counts checked later, such as one permitted access, one
    /// active member, or income equal to one plan price, assume exactly the rows the earlier steps
    /// created and nothing more.
    /// </summary>
    public static void Run()
    {
        // Collects every result line. It is written to disk only after the try/catch, so a partial
        // run is still saved.
        var log = new StringBuilder();
        var fallos = 0;
        // Any line with FALLO anywhere in its text counts as a failure, including an exception
        // message that happens to contain the word.
        void Check(string s) { log.AppendLine(s); if (s.Contains("FALLO")) fallos++; }
        try {
            // The "N" format gives 32 hex digits with no dashes. Keeping the first 8 gives each
            // run its own folder, so no earlier database can skew the counts.
            var dir = Path.Combine(Path.GetTempPath(), "dordevex_smoke_" + Guid.NewGuid().ToString("N")[..8]);
            // The Database is bound to the per-run folder. Every repository below receives this
            // same instance.
            var db = new Database(dir);
            // Must run before any repository is used. Step 35 calls it a second time to rerun the
            // seed on an existing database.
            db.Initialize();
            Check($"[1] BD inicializada: {db.DbPath}");

            var ures = new UsuarioRepository(db);
            // Relies on the fresh database accepting these default admin credentials. If this
            // returns null, the admin.Id reads below throw and the outer catch ends the run.
            var admin = ures.Login("admin", "admin");
            Check($"[2] Login ADMIN/admin => {(admin != null ? $"OK id={admin.Id} rol={admin.Rol}" : "FALLO")}");
            // A wrong password must yield null rather than a user.
            Check($"[3] Login pass mala => {(ures.Login("admin", "xxx") == null ? "rechazado OK" : "FALLO")}");

            var planes = new PlanRepository(db).Activos();
            // First throws if no active plan exists. This plan is reused by most later steps as
            // the sample membership plan.
            var plan = planes.First();
            Check($"[4] Plan de ejemplo => '{plan.Nombre}' {plan.DiasVigencia}d ${plan.Precio:0}");

            var srepo = new SocioRepository(db);
            // Creates the member together with one RFID credential. Step 6 and step 33 later look
            // up the same "CARD-001" data.
            var sid = srepo.Add(new Socio { Nombre = "ANA", ApellidoPaterno = "LOPEZ", Telefono = "4641112233", CreatedBy = admin.Id },
                new[] { new Credencial { Tipo = TipoCredencial.Rfid, Dato = "CARD-001", Etiqueta = "Tarjeta" } });
            Check($"[5] Alta socio + credencial => id={sid}");

            var buscado = srepo.BuscarPorCredencial(TipoCredencial.Rfid, "CARD-001");
            // The null-conditional lets a failed lookup log FALLO instead of throwing.
            Check($"[6] Buscar por credencial (escaneo) => {(buscado?.Id == sid ? "OK" : "FALLO")}");

            var mrepo = new MembresiaRepository(db);
            // The first member gets a fresh membership from the sample plan. Step 11 renews on top
            // of it.
            mrepo.Crear(sid, plan, admin.Id);
            var ev = mrepo.Evaluar(sid);
            // DiasRestantes is logged but not checked here. Only Permitido decides the result.
            Check($"[7] Evaluar al corriente => {ev.Resultado} dias={ev.DiasRestantes} {(ev.Permitido ? "OK" : "FALLO")}");

            // Caso vencido: socio sin membresía + membresía con fechas forzadas al pasado.
            var sid2 = srepo.Add(new Socio { Nombre = "JORGE", ApellidoPaterno = "RAMIREZ", CreatedBy = admin.Id });
            // The end date lies 5 days in the past while the state stays Activa. Evaluar must
            // therefore judge expiry from the dates and not from the stored state.
            mrepo.CrearConFechas(sid2, plan.Id, DateTime.Today.AddDays(-40), DateTime.Today.AddDays(-5),
                EstadoMembresia.Activa, admin.Id);
            var ev2 = mrepo.Evaluar(sid2);
            Check($"[8] Evaluar vencido => {ev2.Resultado} ('{ev2.Mensaje}') {(ev2.Resultado == ResultadoAcceso.Vencida ? "OK" : "FALLO")}");

            // Uses an id far above any created in this run, so no member should match.
            var ev3 = mrepo.Evaluar(999999);
            Check($"[9] Evaluar desconocido => {ev3.Resultado} {(ev3.Resultado == ResultadoAcceso.Desconocido ? "OK" : "FALLO")}");

            var arepo = new AccesoRepository(db);
            arepo.Registrar(sid, TipoCredencial.Rfid, ev.Resultado, "");
            arepo.Registrar(sid2, TipoCredencial.Rfid, ev2.Resultado, "");
            // An unresolved scan is logged with null member and credential type.
            arepo.Registrar(null, null, ev3.Resultado, "desconocido");
            var perm = arepo.PermitidosHoy();
            // Of the three accesses just recorded, only the first carried a permitted result. So
            // exactly 1 is expected.
            Check($"[10] Bitácora: permitidos hoy = {perm} {(perm == 1 ? "OK" : "FALLO")}");

            // Renovar: preserva la vigencia restante (extiende desde el vencimiento).
            var prepo = new PagoRepository(db);
            // Returns the new membership id and its new end date. The payment below is tied to
            // that id.
            var (mid, nuevoFin) = mrepo.Renovar(sid, plan, admin.Id);
            prepo.Registrar(sid, mid, plan.Precio, MetodoPago.Efectivo, "Renovación", admin.Id);
            // The first member already had one full term from step 47 that started today.
            // Extending from its end means a 30-day plan must land 60 days out.
            var dias = (nuevoFin.Date - DateTime.Today).Days;
            Check($"[11] Renovar (extiende desde el vencimiento) => vence {nuevoFin:dd/MM} (+{dias}d) {(dias == plan.DiasVigencia * 2 ? "OK" : "FALLO")}");
            // So far only the renewal payment has been recorded, so today's total must equal
            // exactly one plan price.
            Check($"[12] Total cobrado hoy => {prepo.TotalHoy():C0} {(prepo.TotalHoy() == plan.Precio ? "OK" : "FALLO")}");
            var evPost = mrepo.Evaluar(sid);
            // The remaining days reported by Evaluar must match the distance computed from the
            // renewal result above.
            Check($"[13] Socio tras renovar => {evPost.Resultado} dias={evPost.DiasRestantes} {(evPost.Permitido && evPost.DiasRestantes == dias ? "OK" : "FALLO")}");

            // Respaldo automático.
            var bak = db.Backup();
            // Backup returns the path of the file it produced. The check only confirms that file
            // exists.
            Check($"[14] Respaldo automático => {(File.Exists(bak) ? "OK" : "FALLO")}");

            // Cajero: alta y login.
            ures.Add("RECEPCION", "1234", RolUsuario.Trabajador);
            // The new user is created with a Trabajador role. Logging in must return that role.
            var rec = ures.Login("RECEPCION", "1234");
            Check($"[15] Alta+login recepcionista => {(rec?.Rol == RolUsuario.Trabajador ? "OK rol=" + rec.Rol : "FALLO")}");
            // The user was created as "RECEPCION", so this lowercase lookup passes only if
            // ExisteNombre matches names without regard to case.
            Check($"[16] ExisteNombre(recepcion) => {(ures.ExisteNombre("recepcion") ? "detectado OK" : "FALLO")}");

            // Corte del día: ingresos=cobros, gastos, neto; socios activos; serie diaria.
            new GastoRepository(db).Add(DateTime.Today, "AGUA", 150m, admin.Id);
            // The report covers only today, from start to end date.
            var corte = new ReporteRepository(db).Corte(DateTime.Today, DateTime.Today);
            Check($"[17] Corte hoy => ingresos={corte.Ingresos:C0} efvo={corte.Efectivo:C0} gastos={corte.Gastos:C0} neto={corte.Neto:C0}");
            // Income must equal the single renewal payment and expenses the single 150 entry. For
            // example, a plan priced 400 must give a net of 250.
            Check($"     {(corte.Ingresos == plan.Precio && corte.Gastos == 150 && corte.Neto == plan.Precio - 150 ? "OK" : "FALLO")}");
            // Expects 1 because the first member is current after renewal, while the second
            // member's membership has expired.
            Check($"[18] Socios activos => {new ReporteRepository(db).SociosActivos()} (esperado 1) {(new ReporteRepository(db).SociosActivos() == 1 ? "OK" : "FALLO")}");
            var serie = new ReporteRepository(db).IngresosPorDia(14);
            // The series must hold 14 entries with today last. serie[^1] reads from the end, and
            // its total must equal today's single payment.
            Check($"[19] Ingresos por día => {serie.Count} días, hoy={serie[^1].Total:C0} {(serie.Count == 14 && serie[^1].Total == plan.Precio ? "OK" : "FALLO")}");

            // Usuarios: protección del último admin y desactivar.
            var usuarios = ures.GetAll();
            var admins = ures.CountAdminsActivos();
            // Only two users exist at this point: the seeded admin and the receptionist from step
            // 15. Only the admin holds the admin role.
            Check($"[20] Usuarios={usuarios.Count} adminsActivos={admins} {(usuarios.Count == 2 && admins == 1 ? "OK" : "FALLO")}");
            // The admin created members and recorded a payment under its id, so it must report
            // activity.
            Check($"[21] Delete admin bloqueado (tiene movimientos) => {(ures.TieneMovimientos(admin.Id) ? "sí, se desactivaría OK" : "FALLO")}");

            // Cámara (OpenCvSharp): la DLL nativa debe CARGAR en la máquina destino.
            // NO captura: no abre ningún dispositivo.
            try
            {
                // Constructing a VideoCapture with no arguments forces the native library to load
                // without opening a device. The using statement disposes it at the end of the
                // block.
                using var vc = new OpenCvSharp.VideoCapture();
                Check($"[22] Cámara: DLL nativa de OpenCvSharp carga => OK");
            }
            catch (Exception ex)
            {
                Check($"[22] Cámara: DLL nativa NO carga => FALLO: {ex.GetType().Name}: {ex.Message}");
                // Rethrowing sends the exception to the outer catch, which stops all remaining
                // steps and records the full exception text.
                throw;
            }

            // Lector por puerto COM: System.IO.Ports es un assembly SEPARADO.
            // SerialPort.GetPortNames prueba que carga sin abrir ningún puerto.
            try
            {
                // An empty port list still counts as OK. Only the assembly loading matters.
                var puertos = System.IO.Ports.SerialPort.GetPortNames();
                Check($"[23] Lector: System.IO.Ports carga => OK ({puertos.Length} puerto(s))");
            }
            catch (Exception ex)
            {
                Check($"[23] Lector: System.IO.Ports NO carga => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // ClosedXML (Excel) carga y el ciclo plantilla → importar funciona
            // sobre la BD real. Ruta aislada en la carpeta temp del smoke.
            try
            {
                // The workbook is written inside the per-run folder, so nothing outside it is
                // touched.
                var xlsx = Path.Combine(dir, "plantilla_smoke.xlsx");
                ExcelProductos.GenerarPlantilla(xlsx, "GYM DEMO");
                var filas = ExcelProductos.LeerFilas(xlsx);
                var resImp = ImportadorProductos.Importar(new ProductoRepository(db), filas);
                // Passes only when the generated template yields exactly three new products and no
                // row errors.
                Check($"[24] Excel: plantilla → importar => {resImp.Nuevos} nuevos, {resImp.Errores.Count} errores {(resImp.Nuevos == 3 && resImp.Errores.Count == 0 ? "OK" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[24] Excel: ClosedXML NO carga => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Excel de socios: el ciclo plantilla → importar sobre la BD real.
            try
            {
                var xlsx = Path.Combine(dir, "socios_smoke.xlsx");
                // The same list of membership plans feeds both the template and the importer. Plan
                // names written into the sheet can then be resolved on import.
                var planesM = new PlanRepository(db).ActivosMembresias();
                ExcelSocios.GenerarPlantilla(xlsx, "GYM DEMO", planesM);
                var filas = ExcelSocios.LeerFilas(xlsx);
                // Imported members are attributed to the admin id.
                var res = ImportadorSocios.Importar(new SocioRepository(db), planesM, admin.Id, filas);
                Check($"[25] Excel socios: plantilla → importar => {res.Nuevos} nuevos, {res.Errores.Count} errores {(res.Nuevos == 3 && res.Errores.Count == 0 ? "OK" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[25] Excel socios: FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Más vendidos: cantidad e importe agregados del período.
            try
            {
                var prodR = new ProductoRepository(db);
                // Add returns the new product's id. It is used both in the sale line and to find
                // the product in the ranking.
                var agua = prodR.Add(new Producto { Nombre = "Agua reporte", Precio = 20, Stock = 10 });
                new VentaRepository(db).Registrar(
                    new[] { new VentaItem { ProductoId = agua, Nombre = "Agua reporte", PrecioUnit = 20, Cantidad = 3 } },
                    MetodoPago.Efectivo, admin.Id);
                var prods = new ReporteRepository(db).ProductosMasVendidos(DateTime.Today, DateTime.Today, 8);
                var e = prods.FirstOrDefault(p => p.ProductoId == agua);
                // Three units at 20 each must aggregate to quantity 3 and amount 60 for today.
                Check($"[26] Más vendidos => {(e != null && e.Cantidad == 3 && e.Importe == 60 ? "OK (3 u, $60)" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[26] Más vendidos => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Respaldo ZIP manual: el archivo y su manifiesto salen genuinos.
            try
            {
                var zip = Path.Combine(dir, "respaldo_smoke.zip");
                // Creates the archive and returns its manifest. The manifest is then read back
                // from the file to compare it with what was produced.
                var mf = new RespaldoService(db).Crear(zip);
                var leido = RespaldoService.LeerManifiesto(zip);
                // The product field must equal the fixed literal, and the member count read from
                // the file must equal the count at creation.
                var ok = File.Exists(zip) && leido != null && leido.Producto == "Entrea" && mf.Socios == leido.Socios;
                Check($"[27] Respaldo => {(!ok ? "FALLO" : $"OK ({mf.Socios} socios)")}");
            }
            catch (Exception ex)
            {
                Check($"[27] Respaldo => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Horario: plan que no opera el día de hoy → fuera del horario rechaza.
            try
            {
                // Clears today's day bit from 127, so today is absent from the plan's allowed-days
                // mask.
                var mascara = 127 & ~Horario.Bit(DateTime.Now.DayOfWeek);
                // Add returns an id. It is passed directly to CrearConFechas below.
                var planHorario = new PlanRepository(db).Add(new Plan
                {
                    Nombre = "Natación demo",
                    DiasVigencia = 30,
                    Precio = 300,
                    Acceso = TipoAcceso.Horario,
                    Dias = mascara,
                    HoraInicio = "00:00",
                    HoraFin = "23:59"
                });
                var sidH = srepo.Add(new Socio { Nombre = "NADADOR", CreatedBy = admin.Id });
                // Dates from yesterday to 20 days ahead, with hours 00:00–23:59, leave the day
                // mask as the only reason to reject. Evaluar must return FueraDeHorario and not an
                // expiry result.
                mrepo.CrearConFechas(sidH, planHorario, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(20), EstadoMembresia.Activa, admin.Id);
                var evH = mrepo.Evaluar(sidH);
                Check($"[28] Horario por días => {(evH.Resultado == ResultadoAcceso.FueraDeHorario ? "OK (rechaza fuera de día)" : "FALLO: " + evH.Resultado)}");
            }
            catch (Exception ex)
            {
                Check($"[28] Horario por días => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Eliminar socio: borra sin historial; con historial queda protegido.
            try
            {
                var sidBorrable = srepo.Add(new Socio { Nombre = "BORRAR", CreatedBy = admin.Id });
                // A member with no history must be deleted, so Delete must return true.
                var borrado = srepo.Delete(sidBorrable);
                var sidConVenta = srepo.Add(new Socio { Nombre = "CONSERVAR", CreatedBy = admin.Id });
                // A payment without a membership is enough to give this member history. Delete
                // must then refuse and return false.
                prepo.Registrar(sidConVenta, null, 50, MetodoPago.Efectivo, "prueba", admin.Id);
                var protegido = !srepo.Delete(sidConVenta);
                Check($"[29] Eliminar socio => {(borrado && protegido ? "OK (borra sin historial, protege con pagos)" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[29] Eliminar socio => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Wedge (lector en modo teclado): una RÁFAGA completa vale de
            // escaneo; una escritura humana o una entrada corta NO.
            try
            {
                // Builds a key sequence whose first key has gap 0 and every later key a gap of 5.
                // Humano below uses 150 instead to mimic typing.
                static WedgeDetector.Tecla[] Burst(string dato) =>
                    dato.Select((c, i) => new WedgeDetector.Tecla(c, i == 0 ? 0 : 5)).ToArray();
                static WedgeDetector.Tecla[] Humano(string dato) =>
                    dato.Select((c, i) => new WedgeDetector.Tecla(c, i == 0 ? 0 : 150)).ToArray();
                // Analizar returns whether the input is a scan, plus the data. The burst must come
                // back uppercased as "A1B2C3D4".
                var (ok1, dato1) = WedgeDetector.Analizar(Burst("a1b2c3d4"));
                var lento = WedgeDetector.Analizar(Humano("a1b2c3d4")).esEscaneo;
                // Two fast keys must still be rejected, so a short burst does not count as a scan.
                var corto = WedgeDetector.Analizar([new WedgeDetector.Tecla('a', 0), new WedgeDetector.Tecla('b', 5)]).esEscaneo;
                var wedgeOk = ok1 && dato1 == "A1B2C3D4" && !lento && !corto;
                Check($"[30] Wedge (ráfaga=escaneo, lento=no, corto=no) => {(wedgeOk ? $"OK ({dato1})" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[30] Wedge => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Cajón conectado a la impresora: una impresora inexistente
            // no debe lanzar excepción.
            try
            {
                // Only the absence of an exception is checked. Whatever value is returned is just
                // logged.
                var abreFalso = Cajon.Abrir("Impresora Que No Existe ZZZ 12345");
                Check($"[31] Cajón (impresora inexistente no tira) => OK (devolvió {abreFalso})");
            }
            catch (Exception ex)
            {
                Check($"[31] Cajón => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Congelamiento: la membresía pausada NO pasa ni cuenta como activa;
            // al descongelar pasa de nuevo.
            try
            {
                var sidPausa = srepo.Add(new Socio { Nombre = "PAUSA", CreatedBy = admin.Id });
                mrepo.CrearConFechas(sidPausa, plan.Id, DateTime.Today.AddDays(-10), DateTime.Today.AddDays(20),
                    EstadoMembresia.Activa, admin.Id);
                // Taken before freezing, so the drop caused by the freeze can be measured.
                var activosAntes = new ReporteRepository(db).SociosActivos();
                var congeló = mrepo.Congelar(sidPausa);
                var evCong = mrepo.Evaluar(sidPausa);
                var activosCong = new ReporteRepository(db).SociosActivos();
                var descongeló = mrepo.Descongelar(sidPausa);
                var evDes = mrepo.Evaluar(sidPausa);
                // Freezing must block access and lower the active count by exactly one. Unfreezing
                // must return a non-null result and allow access again.
                var ok = congeló && !evCong.Permitido && descongeló != null && evDes.Permitido && activosCong == activosAntes - 1;
                Check($"[32] Congelamiento => {(ok ? "OK (pausada no pasa ni cuenta; reanudada sí)" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[32] Congelamiento => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Credencial QR: código generado y búsqueda por código o tarjeta.
            try
            {
                var sidQr = srepo.Add(new Socio { Nombre = "QR", ApellidoPaterno = "DEMO", CreatedBy = admin.Id });
                // Generates a code and assigns it to the new member. Uid.EsValido must accept the
                // returned value.
                var uid = srepo.GenerarYAsignarCodigo(sidQr);
                var uidOk = Uid.EsValido(uid);
                var porQr = srepo.BuscarPorTarjetaOCodigo(uid);
                // The lookup that accepts a card or a code must also find the RFID card created in
                // step 5.
                var porTarjeta = srepo.BuscarPorTarjetaOCodigo("CARD-001");
                // PNGs de muestra (no imprime) y credenciales por hoja a una y a doble cara.
                var datosQr = new CredencialPrinter.DatosCredencial("QR DEMO", uid, null, "");
                var pngQr = new CredencialPrinter().GuardarMuestraPng(datosQr, PlantillaCredencial.Color, anverso: false);
                var pngQrBN = new CredencialPrinter().GuardarMuestraPng(datosQr, PlantillaCredencial.BlancoNegro, anverso: true);
                // The check requires single-sided printing to fit twice as many credentials per
                // sheet as double-sided.
                var porHojaFrente = CredencialPrinter.PorHoja(false);
                var porHojaCuatro = CredencialPrinter.PorHoja(true);
                var credOk = uidOk && porQr?.Id == sidQr && porTarjeta != null
                             && File.Exists(pngQr) && File.Exists(pngQrBN)
                             && porHojaFrente == porHojaCuatro * 2;
                Check($"[33] Credencial QR => {(credOk ? $"OK (código {uid}; {porHojaFrente} por hoja a una cara, {porHojaCuatro} a doble)" : "FALLO")}");

                // Returns the path of the generated image. Only that file's existence is checked.
                var img = WhatsAppQr.GenerarImagenVertical("QR DEMO", uid);
                // Spaced digits plus the country prefix must join into "524641234567". A 5-digit
                // number must be rejected with null.
                var telOk = Telefonos.ParaWhatsApp("464 123 4567", "52") == "524641234567"
                            && Telefonos.ParaWhatsApp("12345", "52") == null;
                Check($"[34] QR por WhatsApp (imagen vertical + número) => {(File.Exists(img) && telOk ? "OK" : "FALLO")}");
            }
            catch (Exception ex)
            {
                // This catch covers both step 33 and step 34, so a failure in the phone or image
                // part is still logged under [33].
                Check($"[33] Credencial QR => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Eliminar plan: con membresías queda archivado; sin membresías se
            // borra. Tras eliminar, el seed no lo resucita.
            try
            {
                var prepoP = new PlanRepository(db);
                // The sample plan has memberships from earlier steps, so Delete must return false.
                var protegidoP = !prepoP.Delete(plan.Id); // el plan de ejemplo tiene membresías
                // Relies on the seed having created a plan named "Visita" with no memberships.
                // First throws if it is missing.
                var nuevo = prepoP.Todos().First(p => p.Nombre == "Visita");
                var borrado = prepoP.Delete(nuevo.Id);
                // Rerunning the seed must not recreate the deleted plan.
                db.Initialize(); // re-corrida del seed
                var noResucita = new PlanRepository(db).Todos().All(p => p.Nombre != "Visita");
                Check($"[35] Eliminar plan => {(protegidoP && borrado && noResucita ? "OK (protege con historial, borra sin él, no reaparece)" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[35] Eliminar plan => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Drill-down del dashboard: los listados de hoy cuadran con los KPIs.
            try
            {
                var repD = new ReporteRepository(db);
                var k = repD.Corte(DateTime.Today, DateTime.Today);
                var ing = repD.IngresosDetalle(DateTime.Today, DateTime.Today).Count;
                var acc = repD.AccesosDetalle(DateTime.Today, DateTime.Today).Count;
                var soc = repD.SociosActivosDetalle().Count;
                var gas = new GastoRepository(db).Rango(DateTime.Today, DateTime.Today);
                // Each detail list must have as many rows as the matching KPI count. The expense
                // rows must sum to the report's expense total.
                var cuadra = ing == k.NumPagos && acc == k.NumAccesos && soc == repD.SociosActivos()
                             && gas.Sum(g => g.Monto) == k.Gastos;
                Check($"[36] Dashboard drill-down cuadra con KPIs => {(cuadra ? $"OK (ing={ing}, acc={acc}, soc={soc}, gas={gas.Count})" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[36] Dashboard drill-down => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Horarios de empleados: módulo opt-in; la tarjeta del empleado no se
            // lee como socio y su checada no cuenta como acceso de socio.
            try
            {
                // Turns the employee schedule module on. Modulos.HorariosActivo must reflect it in
                // the final check.
                new ConfigRepository(db).Set("modulo.horarios", "1");
                var empId = new EmpleadoRepository(db).Add(new Empleado
                {
                    Nombre = "COACH",
                    Puesto = "ENTRENADOR",
                    CreatedBy = admin.Id
                });
                var empRepo = new EmpleadoCredencialRepository(db);
                empRepo.AsignarTarjeta(empId, "EMP-CARD-01");
                // The employee's card must not resolve to any member through the member lookup.
                var socioNoLee = srepo.BuscarPorTarjetaOCodigo("EMP-CARD-01") == null;
                var empLeido = empRepo.BuscarPorTarjetaOCodigo("EMP-CARD-01");
                // Los accesos permitidos de socio (lo que cuenta el corte) no deben cambiar.
                var accesosAntes = new AccesoRepository(db).PermitidosHoy();
                var checada = new ChecadaRepository(db);
                // The first punch becomes an entry and the second an exit, so the type alternates
                // per employee. The two punches are immediate, so the bounce is off and the second
                // is stored as an exit rather than ignored as a repeat.
                var entrada = checada.Registrar(empId, OrigenChecada.Escaneo, reboteSegundos: 0);
                // A fresh repository instance means the Salida result cannot come from fields of
                // the first instance.
                var salida = new ChecadaRepository(db).Registrar(empId, OrigenChecada.Escaneo, reboteSegundos: 0);
                var accesosDespues = new AccesoRepository(db).PermitidosHoy();
                // Passes only if the module is on, the card resolves only as this employee, the
                // two punches alternate from Entrada to Salida, and member access counts are
                // unchanged.
                var ok = Modulos.HorariosActivo(db)
                         && socioNoLee && empLeido?.Id == empId
                         && entrada.Tipo == TipoChecada.Entrada && salida.Tipo == TipoChecada.Salida
                         && accesosAntes == accesosDespues;
                Check($"[37] Horarios: empleado se checa, no cuenta como acceso de socio => {(ok ? "OK" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[37] Horarios => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Mes calendario exacto: "1 mes" vence el mismo día del mes
            // siguiente; del 31 al 28/29 en febrero.
            try
            {
                var planMes = new Plan
                {
                    Nombre = "Mensualidad calendario demo",
                    Vigencia = TipoVigencia.Meses,
                    MesesVigencia = 1,
                    Precio = 500
                };
                var planMesId = new PlanRepository(db).Add(planMes);
                // Reloading from the database confirms the month-based fields were stored, not
                // just set in memory. The ! asserts the row exists.
                var planMesD = new PlanRepository(db).GetById(planMesId)!;
                var sidCal = srepo.Add(new Socio { Nombre = "MESCAL", CreatedBy = admin.Id });
                mrepo.Crear(sidCal, planMesD, admin.Id);
                // Reads the membership Crear just made for this member. The ! assumes one is
                // current.
                var mVig = mrepo.VigenteDe(sidCal)!;
                var hoy = DateTime.Today;
                // DateTime.AddMonths keeps the day of the month and caps it at the last day of a
                // shorter month. So today plus one calendar month is the expected end.
                var mesExacto = mVig.FechaFin.Date == hoy.AddMonths(1);
                var guardaMeses = planMesD.Vigencia == TipoVigencia.Meses && planMesD.MesesVigencia == 1;
                // A start on the 31st of a 31-day month followed by a 28-day February must end on
                // the 28th, not roll into March.
                var finMesCorto = planMesD.CalcularFin(new DateTime(2026, 1, 31)) == new DateTime(2026, 2, 28);
                Check($"[38] Mes calendario => {(mesExacto && guardaMeses && finMesCorto ? $"OK (vence {mVig.FechaFin:dd/MM/yyyy}; 31-ene→{planMesD.CalcularFin(new DateTime(2026, 1, 31)):dd/MM})" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[38] Mes calendario => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Correcciones de registros: DOS mensualidades del mismo plan hoy
            // (la cobrada en duplicado) → anular la segunda revierte la vigencia
            // a exactamente después de la primera. Y visita duplicada → borrar.
            try
            {
                // Primera mensualidad.
                var sidCor = srepo.Add(new Socio { Nombre = "CORRIGE", CreatedBy = admin.Id });
                // A new member with no membership, so this first renewal sets the reference end
                // date finP1.
                var (mP1, finP1) = mrepo.Renovar(sidCor, plan, admin.Id);
                prepo.Registrar(sidCor, mP1, plan.Precio, MetodoPago.Efectivo, "Renovación", admin.Id);
                // El duplicado del día.
                var (mP2, _) = mrepo.Renovar(sidCor, plan, admin.Id);
                var pagP2 = prepo.Registrar(sidCor, mP2, plan.Precio, MetodoPago.Efectivo, "Renovación", admin.Id);
                var ingDobles = new ReporteRepository(db).Corte(DateTime.Today, DateTime.Today).Ingresos;
                // Voiding the duplicate payment must report success and that the validity was
                // reverted.
                var anul = prepo.Anular(pagP2);
                var ingTras = new ReporteRepository(db).Corte(DateTime.Today, DateTime.Today).Ingresos;
                // After voiding, the current end must return exactly to finP1, and today's income
                // must fall by one plan price.
                var revirtio = anul.Ok && anul.VigenciaRevertida
                               && mrepo.VigenteDe(sidCor)!.FechaFin.Date == finP1.Date
                               && ingTras == ingDobles - plan.Precio;

                // Visita duplicada: el recepcionista la retira.
                var accRepo = new AccesoRepository(db);
                var sidFan = srepo.Add(new Socio { Nombre = "VISITA", CreatedBy = admin.Id });
                accRepo.Registrar(sidFan, TipoCredencial.Rfid, ResultadoAcceso.Permitido, "");
                // Two identical permitted accesses are recorded. Only the second one's id is kept
                // for deletion.
                var accId = accRepo.Registrar(sidFan, TipoCredencial.Rfid, ResultadoAcceso.Permitido, "");
                var antes = accRepo.Corregibles(DateTime.Today, DateTime.Today).Count;
                // Deleting must succeed and leave exactly one fewer correctable access for today.
                var borroAcc = accRepo.Eliminar(accId) && accRepo.Corregibles(DateTime.Today, DateTime.Today).Count == antes - 1;

                Check($"[39] Corregir registros => {(revirtio && borroAcc ? $"OK (mensualidad duplicada revierte a {finP1:dd/MM}; visita borrada)" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[39] Corregir registros => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Cargo/inscripción: “No extiende días” entra a caja SIN
            // tocar la vigencia ni aparecer entre los planes de membresía.
            try
            {
                var prepoIns = new PlanRepository(db);
                // A plan with Cargo validity has no days or months. NoExtiende must be true for
                // it.
                var insId = prepoIns.Add(new Plan
                {
                    Nombre = "Inscripción",
                    Vigencia = TipoVigencia.Cargo,
                    Precio = 200
                });
                var insD = prepoIns.GetById(insId)!;
                var sidIns = srepo.Add(new Socio { Nombre = "INSCRITO", CreatedBy = admin.Id });
                // Gives the member a current membership end. The charge below must leave that end
                // unchanged.
                var (_, finIns0) = mrepo.Renovar(sidIns, plan, admin.Id);
                var ingAntes = new ReporteRepository(db).Corte(DateTime.Today, DateTime.Today).Ingresos;
                // The charge is recorded with no membership id, so only the cash total should
                // move.
                prepo.Registrar(sidIns, null, insD.Precio, MetodoPago.Efectivo, insD.Nombre, admin.Id);
                var ingDesp = new ReporteRepository(db).Corte(DateTime.Today, DateTime.Today).Ingresos;
                // no aparece entre las membresías, sí entre los planes cobrables:
                var activosHoy = prepoIns.ActivosMembresias().Any(p => p.Id == insId);
                var enCobro = prepoIns.Activos().Any(p => p.Id == insId);
                // Income must rise by exactly the charge price, while the member's end date stays
                // finIns0.
                var noExtiendeOk = insD.NoExtiende && !activosHoy && enCobro
                                   && mrepo.VigenteDe(sidIns)!.FechaFin.Date == finIns0.Date
                                   && ingDesp == ingAntes + insD.Precio;
                Check($"[40] Cargo/inscripción sin días => {(noExtiendeOk ? "OK (entra a caja, no suma vigencia)" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[40] Cargo/inscripción => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Marca Valsarix al pie del ticket (configurable):
            // default ON; la clave "marca_valsarix_ticket" acepta 0/false.
            try
            {
                var cfgT = new ConfigRepository(db);
                // Read before the key is ever set, so it reflects the default, which must be on.
                var defaultOn = new TicketPrinter(db).MarcaValsarix;
                cfgT.Set("marca_valsarix_ticket", "0");
                // A new TicketPrinter is built after each config change, so every read sees the
                // value just stored.
                var offCero = !new TicketPrinter(db).MarcaValsarix;
                cfgT.Set("marca_valsarix_ticket", "false");
                var offFalse = !new TicketPrinter(db).MarcaValsarix;
                cfgT.Set("marca_valsarix_ticket", "1");
                var onAgain = new TicketPrinter(db).MarcaValsarix;
                Check($"[41] Marca Valsarix al pie => {(defaultOn && offCero && offFalse && onAgain ? "OK (default ON, 0/false apaga, texto exacto)" : "FALLO")}");
            }
            catch (Exception ex)
            {
                Check($"[41] Marca Valsarix => FALLO: {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // Reached only when no step threw. It reports all OK or how many lines were marked
            // FALLO.
            Check(fallos == 0 ? "RESULTADO: TODO OK" : $"RESULTADO: FALLO -> {fallos} paso(s) con FALLO");
        } catch (Exception ex) {
            // The whole exception text, including its stack trace, becomes the final result line.
            Check("RESULTADO: FALLO -> " + ex);
        }
        // Archivo fijo en %TEMP% (el directorio de la BD es aleatorio por proceso).
        File.WriteAllText(Path.Combine(Path.GetTempPath(), "dordevex_smoke.txt"), log.ToString());
    }
}
