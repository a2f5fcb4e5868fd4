using System.IO;
using Xunit;

namespace EldeLor.Pruebas;

/// <summary>`--comprobar`: una comprobación, como la lanza quien usa el programa.</summary>
public class ComprobarTests
{
    [Fact]
    public void Baja_la_version_publicada_y_lanza_el_instalador_una_vez()
    {
        using var i = new Instalacion("1.0.0");
        i.Publicar("2.0.0");

        Assert.Equal(2, i.Ejecutar("--comprobar"));   // Lanzado
        Assert.Equal("/VERYSILENT\t/SUPPRESSMSGBOXES\t/NORESTART\t/CURRENTUSER",
                     Instalacion.Esperar(Path.Combine(i.Datos, "descargas", "instalador.txt")));
        // The launch counts as attempt 1, so the next run within the retry delay only waits and
        // returns 1.
        Assert.Contains("\"intentos\":1", i.Leer(Path.Combine(i.Datos, "estado.json")));

        Assert.Equal(1, i.Ejecutar("--comprobar"));   // Esperando: el intento sigue anotado
    }
}
