/*
 * Covers the input parsers and the access log. It tests pulling a card UID out of a reader line
 * and telling keyboard-wedge scans from human typing by key timing. It also tests normalizing
 * phone numbers for WhatsApp, and recording, listing and deleting access entries.
 */
namespace Dordevex.Tests;

public class LectoresTests
{
    /// <summary>
    /// The last hex run is uppercased. A 3-character run and a 26-character run are both rejected,
    /// so a UID must fall within a length range, and empty input gives null.
    /// </summary>
    [Theory]
    [InlineData("04A1B2C3", "04A1B2C3")]
    [InlineData("ID:04a1b2c3\r", "04A1B2C3")]
    [InlineData("abc", null)]
    [InlineData("0123456789ABCDEF0123456789", null)]
    [InlineData("", null)]
    public void Uid_ExtraeLaUltimaCorridaHex(string linea, string? esperado) =>
        Assert.Equal(esperado, Uid.Extraer(linea));

    [Fact]
    public void Wedge_RafagaRapidaEsEscaneo_EscrituraHumanaNo()
    {
        // Builds one Tecla per character with the given gap in milliseconds; the first key gets
        // zero.
        static WedgeDetector.Tecla[] Teclas(string texto, int gap) =>
            texto.Select((c, i) => new WedgeDetector.Tecla(c, i == 0 ? 0 : gap)).ToArray();

        var (esEscaneo, uid) = WedgeDetector.Analizar(Teclas("04a1b2c3", 10));
        Assert.True(esEscaneo);
        Assert.Equal("04A1B2C3", uid);
        // The same eight hex characters typed 120 ms apart count as human typing. Non-hex text and
        // a five-character burst are rejected even at 5 ms.
        Assert.False(WedgeDetector.Analizar(Teclas("04a1b2c3", 120)).esEscaneo);
        Assert.False(WedgeDetector.Analizar(Teclas("hola mundo", 5)).esEscaneo);
        Assert.False(WedgeDetector.Analizar(Teclas("04a1b", 5)).esEscaneo);
    }

    /// <summary>
    /// The first four inputs, with or without +52, a leading 1, spaces, dashes or parentheses, all
    /// give the same 12 digits: 52 followed by the 10-digit number. Too few digits or none give
    /// null.
    /// </summary>
    [Theory]
    [InlineData("55 1234 5678", "525512345678")]
    [InlineData("+52 1 55 1234 5678", "525512345678")]
    [InlineData("155 1234 5678", "525512345678")]
    [InlineData("(55) 12-34-56-78", "525512345678")]
    [InlineData("12345", null)]
    [InlineData("+ ()", null)]
    public void Telefonos_ParaWhatsApp(string telefono, string? esperado) =>
        Assert.Equal(esperado, Telefonos.ParaWhatsApp(telefono));

    [Fact]
    public void Bitacora_RegistraSociosYCredencialesDesconocidas()
    {
        using var b = new BaseTemporal();
        var accesos = new AccesoRepository(b.Db);
        var socio = b.NuevoSocio();
        accesos.Registrar(socio, TipoCredencial.Rfid, ResultadoAcceso.Permitido, "¡Bienvenido!");
        accesos.Registrar(socio, TipoCredencial.Codigo, ResultadoAcceso.Vencida, "Sin membresía activa");
        // An unknown card is logged with no member and no credential type, with the raw UID as its
        // message.
        var desconocido = accesos.Registrar(null, null, ResultadoAcceso.Desconocido, "FFFF0000");

        // Only the one Permitido entry counts toward today's permitted total.
        Assert.Equal(1, accesos.PermitidosHoy());
        var historial = accesos.HistorialDe(socio);
        Assert.Equal(2, historial.Count);
        Assert.Contains(historial, a => a.TipoCredencial == TipoCredencial.Codigo && a.Resultado == ResultadoAcceso.Vencida);
        var delDia = accesos.Corregibles(DateTime.Today, DateTime.Today);
        Assert.Equal(3, delDia.Count);
        // Corregibles lists all three of today's entries, and the entry without a member shows a
        // dash.
        Assert.Equal("—", delDia.Single(a => a.Id == desconocido).Socio);

        Assert.True(accesos.Eliminar(desconocido));
        // Eliminar returns true when a row is removed and false once it is gone.
        Assert.False(accesos.Eliminar(desconocido));
    }
}
