/*
 * Covers first-run seeding, login, user administration and password hashing. Seeding runs inside
 * Initialize and must hold up to a second call, which adds no users or plans. The user tests check
 * case handling of names against case-sensitive passwords, and that deletion is refused for users
 * referenced elsewhere.
 */
namespace Dordevex.Tests;

public class UsuariosTests
{
    [Fact]
    public void PrimerArranque_SiembraAdminYPlanesUnaSolaVez()
    {
        using var b = new BaseTemporal();
        var config = new ConfigRepository(b.Db);
        // A fresh database flags the admin setup as pending and seeds three plans, in this order.
        Assert.Equal("1", config.Get("setup.admin_pendiente"));
        Assert.Equal(new[] { "Mensualidad general", "Semana", "Visita" }, new PlanRepository(b.Db).Activos().Select(p => p.Nombre));
        Assert.Equal(30, b.Plan("Mensualidad general").DiasVigencia);

        // Calling Initialize again leaves the single admin and the three plans in place, and by
        // then a backup timestamp exists.
        b.Db.Initialize();
        Assert.Single(new UsuarioRepository(b.Db).GetAll());
        Assert.Equal(3, new PlanRepository(b.Db).Todos().Count);
        Assert.NotNull(b.Db.UltimoRespaldo());
    }

    [Fact]
    public void Login_NombreSinMayusculas_ClaveMala_UsuarioInactivo()
    {
        using var b = new BaseTemporal();
        var repo = new UsuarioRepository(b.Db);
        // The username is trimmed and matched regardless of case. The password is case-sensitive
        // and does not appear in the stored hash.
        var u = repo.Login("  admin ", "admin");
        Assert.NotNull(u);
        Assert.Equal(RolUsuario.Admin, u!.Rol);
        Assert.DoesNotContain("admin", u.PasswordHash);
        Assert.Null(repo.Login("ADMIN", "Admin"));
        Assert.Null(repo.Login("NADIE", "admin"));

        var id = repo.Add("caja", "1234", RolUsuario.Trabajador);
        Assert.NotNull(repo.Login("CAJA", "1234"));
        // An inactive user can't log in even with the right password.
        repo.Update(id, "caja", RolUsuario.Trabajador, false, "");
        Assert.Null(repo.Login("caja", "1234"));
    }

    [Fact]
    public void Usuarios_AltaDuplicadoEdicionYBaja()
    {
        using var b = new BaseTemporal();
        var repo = new UsuarioRepository(b.Db);
        var id = repo.Add("Luis", "uno", RolUsuario.Trabajador);
        Assert.True(repo.ExisteNombre("LUIS"));
        Assert.False(repo.ExisteNombre("luis", id));
        Assert.Equal(1, repo.CountAdminsActivos());

        // Update renames, promotes and sets a new password, after which the old password stops
        // working.
        repo.Update(id, "Luisa", RolUsuario.Admin, true, "dos");
        Assert.Null(repo.Login("LUISA", "uno"));
        Assert.NotNull(repo.Login("LUISA", "dos"));
        Assert.Equal(2, repo.CountAdminsActivos());

        // Con historial (capturó un socio) no se borra; sin historial sí.
        new SocioRepository(b.Db).Add(new Socio { Nombre = "Eva", CreatedBy = id });
        // A user referenced as CreatedBy on a member can't be deleted. One with no history can,
        // which leaves admin and Luisa.
        Assert.False(repo.Delete(id));
        var otro = repo.Add("temporal", "x", RolUsuario.Trabajador);
        Assert.True(repo.Delete(otro));
        Assert.Equal(2, repo.GetAll().Count);
    }

    [Fact]
    public void PasswordHasher_ConSalYVerificable()
    {
        var h1 = PasswordHasher.Hash("secreto");
        var h2 = PasswordHasher.Hash("secreto");
        // Each hash gets a fresh salt, so the same password hashes differently yet still verifies.
        // A plaintext stored in place of a hash never matches.
        Assert.NotEqual(h1, h2);
        Assert.DoesNotContain("secreto", h1);
        Assert.True(PasswordHasher.Verify("secreto", h1));
        Assert.False(PasswordHasher.Verify("Secreto", h1));
        Assert.False(PasswordHasher.Verify("secreto", "secreto"));
    }
}
