/*
 * Tests the settings store on a settings file under a data folder of the test's own: the store
 * finds its folder through LocalApplicationData, which is XDG_DATA_HOME on Linux. The tests of
 * this class run one after another, so each sets that variable for itself.
 */
using DalmeMex.Services;
using Xunit;

namespace DalmeMex.Tests;

public sealed class EinstellungenSpeicherTests
{
    private readonly string datei;

    public EinstellungenSpeicherTests()
    {
        // GetFolderPath gives an empty path for a data folder that does not exist yet.
        var ordner = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"dalmemex-daten-{Guid.NewGuid():N}")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", ordner);
        datei = Path.Combine(ordner, "DorviVel", "DalmeMex", "einstellungen.json");
    }

    private Programmeinstellungen LadenAus(string json)
    {
        var speicher = new EinstellungenSpeicher();
        File.WriteAllText(datei, json);
        return speicher.Laden();
    }

    [Fact]
    public void Speichern_UndLaden_BehaltenAlleWerte()
    {
        var speicher = new EinstellungenSpeicher();
        speicher.Speichern(new Programmeinstellungen
        {
            AutomatischAbrufen = true, AbrufMinuten = 5, BeimLoeschenVomServerEntfernen = true,
            ExterneBilderLaden = true, Benachrichtigungston = false, Sprache = "en"
        });

        var geladen = new EinstellungenSpeicher().Laden();

        Assert.True(geladen.AutomatischAbrufen);
        Assert.Equal(5, geladen.AbrufMinuten);
        Assert.True(geladen.BeimLoeschenVomServerEntfernen);
        Assert.True(geladen.ExterneBilderLaden);
        Assert.False(geladen.Benachrichtigungston);
        Assert.Equal("en", geladen.Sprache);
    }

    [Fact]
    public void Laden_BegrenztMinutenAufNullBisSechzigUndVereinheitlichtSprache()
    {
        var zuGross = LadenAus("""{"AbrufMinuten":90,"Sprache":"EN"}""");
        Assert.Equal(60, zuGross.AbrufMinuten);
        Assert.Equal("en", zuGross.Sprache);

        var zuKlein = LadenAus("""{"AbrufMinuten":-5,"Sprache":"fr"}""");
        Assert.Equal(0, zuKlein.AbrufMinuten);
        Assert.Equal("de", zuKlein.Sprache);
    }

    [Fact]
    public void Laden_UnlesbareDateiOderFehlendeSpracheGibtVorgaben()
    {
        foreach (var json in new[] { "{ kaputt", """{"AbrufMinuten":30,"AutomatischAbrufen":true,"Sprache":null}""" })
        {
            var geladen = LadenAus(json);
            Assert.Equal(15, geladen.AbrufMinuten);
            Assert.False(geladen.AutomatischAbrufen);
            Assert.True(geladen.Benachrichtigungston);
            Assert.Equal("de", geladen.Sprache);
        }
    }
}
