/*
 * GexProTk as the stand-in host drives it, with TalnevanFeed as the indicator joins it.
 */
using System.Linq;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using Xunit;

namespace Cydeto.GexProTk.Tests;

public class Indicador
{
    [Fact]
    public void AlAgregarloOcultaSuSerieYAvisaArribaADerechaQueFaltanLasCredenciales()
    {
        using var ind = new GexProTk { Email = "", Password = "" };
        Assert.True(ind.DataSeries[0].IsHidden);
        Assert.Equal(VisualMode.Hide, ind.DataSeries[0].VisualType);

        Grafico.Abrir(ind, 5900, 6100);
        const string aviso = "GEX Pro: pon tu correo y tu contraseña de GEX Pro en los ajustes del indicador";
        var cuadro = Grafico.Esperar(ind, c => Grafico.Textos(c).Any(t => t.Texto == aviso));
        var texto = Grafico.Textos(cuadro).Single();
        var ancho = new RenderContext().MeasureString(aviso, new RenderFont("Arial", 8.5f)).Width;
        Assert.Equal((1200 - 8 - ancho, 24), (texto.X, texto.Y));
    }
}
