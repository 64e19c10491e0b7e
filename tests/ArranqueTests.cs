/*
 * Tests startup state. The first test covers the trial license file: it is created once per
 * folder, it is not reset by reading it again, and it expires when backdated or altered. The
 * second checks that the business settings saved through Negocio reload and raise Cambiado.
 */
using Dordevex.App;

namespace Dordevex.Tests;

public class ArranqueTests
{
    [Fact]
    public void Licencia_LaPruebaSeRegistraUnaVezYNoSeReinicia()
    {
        // A unique folder per run keeps runs from reusing a license file.
        var carpeta = Path.Combine(Path.GetTempPath(), "dordevex_lic_" + Guid.NewGuid().ToString("N"));
        var archivo = Path.Combine(carpeta, "licencia.txt");
        try
        {
            var nueva = Licencia.Crear(carpeta, 15);
            Assert.False(nueva.Vencida);
            Assert.Equal(15, nueva.DiasRestantes);
            // The second Crear reads the existing file, so Inicio does not move.
            Assert.Equal(nueva.Inicio, Licencia.Crear(carpeta, 15).Inicio);

            // Backdating 16 days against a 15-day trial means it has expired with 0 days left.
            File.WriteAllText(archivo, DateTime.Now.AddDays(-16).ToString("o"));
            var vencida = Licencia.Crear(carpeta, 15);
            Assert.True(vencida.Vencida);
            Assert.Equal(0, vencida.DiasRestantes);
            Assert.True(Licencia.Crear(carpeta, 15).Vencida);

            // Un archivo alterado no abre una prueba nueva.
            File.WriteAllText(archivo, "sin fecha");
            Assert.True(Licencia.Crear(carpeta, 15).Vencida);
        }
        finally { Directory.Delete(carpeta, true); }
    }

    [Fact]
    public void Negocio_GuardaYRecargaLosAjustes()
    {
        using var b = new BaseTemporal();
        Negocio.Cargar(b.Db);
        // Counts Cambiado events. Negocio is static, so the handler is removed in finally.
        var cambios = 0;
        Action contar = () => cambios++;
        Negocio.Cambiado += contar;
        try
        {
            // The surrounding spaces are trimmed before saving.
            Negocio.Guardar(b.Db, " Gimnasio Norte ", "Av. 1", "4461234567", "hola@norte.example", "XAXX010101000");
            Assert.Equal("Gimnasio Norte", new ConfigRepository(b.Db).Get("negocio.nombre"));
            Assert.Equal("Gimnasio Norte", Negocio.Nombre);
            Assert.Equal("XAXX010101000", Negocio.Rfc);

            var logo = Path.Combine(b.Carpeta, "logo.png");
            File.WriteAllBytes(logo, new byte[] { 1 });
            Negocio.GuardarLogo(b.Db, logo);
            Assert.True(Negocio.TieneLogo);
            Negocio.QuitarLogo(b.Db);
            Assert.False(Negocio.TieneLogo);
            // Three events, one each for Guardar, GuardarLogo and QuitarLogo.
            Assert.Equal(3, cambios);
        }
        finally { Negocio.Cambiado -= contar; }
    }
}
