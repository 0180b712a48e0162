/*
 * xUnit tests that each drive the app through their own PhoneSession, sending the phone's text
 * commands and checking the screen text, the alert texts and the properties.json written under the
 * session's Home folder. Each session sits in a using declaration, so it is disposed at the end of
 * the test even when an assertion fails. Some tests pass settings such as IXVANIA_STORE_VERSION or
 * IXVANIA_CAMERA to the constructor. The expected strings follow the line formats that Screen
 * prints, such as "button [text]", "entry placeholder: text", " (inaktiv)" for disabled views and
 * numbered rows "index: texts", so changing those formats breaks these checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>One test a job of ../shared/DESIGN.md, through the phone and the service stand-ins.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_ShowsTutorialFirst_ThenLogin()
        {
            using var phone = new PhoneSession();
            // Reaching the login page is checked by the QR scan button in the screen text that
            // ToLogin returns.
            Assert.Contains("button [QR-Code scannen]", phone.ToLogin());
        }

        [Fact]
        public void Login_WithNameAndPassword_ShowsJobList()
        {
            using var phone = new PhoneSession();
            Assert.Contains("Golf Kombi", phone.Login());
            // Storage writes every property as a string in compact JSON with no blank after the
            // colon, which is why the expected text is written exactly that way.
            var stored = File.ReadAllText(Path.Combine(phone.Home, "properties.json"));
            Assert.Contains("\"username\":\"fahrer1\"", stored);
            Assert.Contains("\"tutorialSkip\":\"YES\"", stored);
        }

        [Fact]
        public void AutoLogin_WithStoredCredentials()
        {
            using var phone = new PhoneSession();
            phone.Login();
            phone.Start();
            Assert.Contains("Golf Kombi", phone.Rows());
            var stored = Path.Combine(phone.Home, "properties.json");
            // With stayloggedin set to false in the stored file, the next start is expected to
            // blank the stored username and password, as the assertion below checks.
            File.WriteAllText(stored, File.ReadAllText(stored).Replace("\"stayloggedin\":\"true\"", "\"stayloggedin\":\"false\""));
            phone.Start();
            phone.Rows();
            Assert.Contains("\"username\":\"\",\"password\":\"\"", File.ReadAllText(stored));
        }

        [Fact]
        public void UpdateCheck_OptionalUpdate_OpensStore()
        {
            using var phone = new PhoneSession("IXVANIA_STORE_VERSION=1.0.1");
            phone.ToLogin();
            phone.Tap("[QR-Code scannen]");
            phone.Answer("Neue Version verfügbar: Eine neue App-Version steht für Sie bereit. Wollen Sie jetzt aktualisieren?", "Aktualisieren");
            phone.Expect("opened: market://details?id=IXVANIA");
        }

        [Fact]
        public void TestSystem_TenTapsOnLogoSwitchAndBack_ReviewAccountSwitchesToo()
        {
            using var phone = new PhoneSession();
            phone.ToLogin();
            // Ten taps on the logo label turn test mode on and ten more turn it off again. The
            // review account is then expected to log in and show its test vehicle.
            for (int i = 0; i < 10; i++)
                phone.Tap("label: IXVANIA (tap)");
            phone.Answer("Achtung: TestModus wurde aktiviert", "Verstanden");
            for (int i = 0; i < 10; i++)
                phone.Tap("label: IXVANIA (tap)");
            phone.Answer("Achtung: TestModus wurde deaktiviert", "Verstanden");
            Assert.Contains("Testfahrzeug", phone.Login("appreview@testaccount.example", "review"));
        }

        [Fact]
        public void QRLogin_OpensJobDetail()
        {
            using var phone = new PhoneSession();
            phone.ToLogin();
            phone.Tap("[QR-Code scannen]");
            phone.Page("QR-Code");
            phone.Tap("[Scanner starten]");
            phone.Page("QR-Code scannen");
            phone.Type("scanner: scannt", "A102##5102#7102");
            var detail = phone.Page("Auf.Nr.: A102");
            Assert.Contains("BMW 320d Touring", detail);
            // Screen prints coordinates with the format 0.####, which gives at most four decimals
            // and drops trailing zeros, so a longitude of 11.5820 appears as 11.582.
            Assert.Contains("map: pin BMW 320d at 48.1351,11.582 (München 80331 Marienplatz 1 DE)", detail);
            phone.Tap("[Dokumentation]");
            phone.Expect("button [Foto]");
        }

        [Fact]
        public void JobList_SearchAndSelect()
        {
            using var phone = new PhoneSession();
            phone.Login();
            // The search is expected to leave one row. Row 0 shows the Golf, and no row 1 is
            // printed.
            phone.Type("search", "golf");
            var rows = phone.Rows();
            Assert.Contains("0: VW Golf Kombi", rows);
            Assert.DoesNotContain("1: ", rows);
            Assert.Contains("Invalidenstraße 10", phone.OpenJob("A100"));
        }

        [Fact]
        public void Menu_OpensLastJobAndLogsOut()
        {
            using var phone = new PhoneSession();
            phone.Login();
            phone.OpenJob("A100");
            phone.Send("back");
            phone.Rows();
            phone.Send("menu");
            phone.Expect("label: Max Mustermann");
            phone.Tap("[Letzte Abfrage]");
            phone.Page("Auf.Nr.: A100");
            phone.Send("back");
            phone.Rows();
            phone.Send("menu");
            phone.Expect("button [Abmelden]");
            phone.Tap("[Abmelden]");
            // After logout the username entry is expected to be empty, so the printed line ends
            // right after "Benutzername: ".
            Assert.Contains("entry Benutzername: \n", phone.Page("Anmelden"));
        }

        [Fact]
        public void JobDetail_ShowsImagePinAndStartsNavigation()
        {
            using var phone = new PhoneSession();
            phone.Login();
            var detail = phone.OpenJob("A107");
            // A stream image is described by its byte count, so row 0 is expected to hold an image
            // of 69 bytes.
            Assert.Contains("0: image: 69 Bytes", detail);
            Assert.Contains("map: pin Seat Leon at 52.3759,9.732 (Hannover 30159 Georgstraße 20 DE)", detail);
            phone.Tap("[Navigation starten]");
            // In the expected URI each space of the pin's address is an escaped "+" (%2B), and ß
            // is its UTF-8 escape %C3%9F.
            phone.Expect("opened: geo:0,0?q=Hannover%2B30159%2BGeorgstra%C3%9Fe%2B20%2BDE");
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("fahrer1:geheim1:1001")));
                client.PostAsync(phone.ProductionHost + "/TAX7Services/api/Signature/A107", new ByteArrayContent(new byte[] { 1 })).Result.EnsureSuccessStatusCode();
            }
            phone.Tap("[Status aktualisieren]");
            // The detail page is read again until the pickup button is gone, that is, until the
            // refreshed status has reached the page.
            while (phone.Page("Auf.Nr.: A107").Contains("[Abholung bestätigen]")) { }
            phone.Send("back");
            phone.Rows();
        }

        [Fact]
        public void Complaint_CallCreatesComplaint()
        {
            using var phone = new PhoneSession();
            phone.Login();
            phone.OpenJob("A100");
            phone.Tap("[Reklamation]");
            phone.Answer("Reklamation starten", "Anrufen");
            phone.Expect("opened: tel:+490000000000");
            Assert.Contains("Gelb: Reklamation in Bearbeitung", phone.Page("Auf.Nr.: A100"));
        }

        [Fact]
        public void Documentation_PhotoAndMessageAreSent()
        {
            var camera = Directory.CreateTempSubdirectory("ixvania-camera").FullName;
            // The camera folder holds one file of 1234 bytes, so the photo taken with Foto is
            // recognised by that byte count on screen.
            File.WriteAllBytes(Path.Combine(camera, "1.jpg"), new byte[1234]);
            using var phone = new PhoneSession("IXVANIA_CAMERA=" + camera);
            phone.Login();
            phone.OpenJob("A102");
            phone.Tap("[Dokumentation]");
            phone.Expect("button [Senden] (inaktiv)");
            phone.Type("editor", "Kratzer hinten");
            phone.Expect("Kratzer hinten");
            phone.Tap("[Zurück]");
            phone.Page("Auf.Nr.: A102");
            phone.Tap("[Dokumentation]");
            // A message typed before leaving with Zurück is expected to be gone on return. Senden
            // stays disabled until a photo is added.
            Assert.Contains("editor Nachricht: \n", phone.Expect("button [Senden] (inaktiv)"));
            phone.Tap("[Foto]");
            phone.Expect("image: 1234 Bytes");
            phone.Type("editor", "Kratzer vorne links");
            phone.Expect("Kratzer vorne links");
            phone.Tap("[Senden]");
            phone.Answer("Reklamation senden", "Senden");
            phone.Expect("Reklamation senden 100%");
            Assert.Contains("button [Reklamation]", phone.Page("Auf.Nr.: A102"));
        }

        [Fact]
        public void Signature_ConfirmsPickup()
        {
            using var phone = new PhoneSession();
            var signature = Path.Combine(phone.Home, "signature.png");
            File.WriteAllBytes(signature, new byte[] { 1, 2, 3 });
            phone.Login();
            phone.OpenJob("A100");
            phone.Tap("[Abholung bestätigen]");
            phone.Page("Unterschrift");
            phone.Tap("[Abholung bestätigen]");
            phone.Answer("Fehler: Ein leeres Signatur-Feld ist nicht zulässig", "OK");
            phone.Type("signature pad", signature);
            phone.Expect("signature pad: unterschrieben");
            phone.Tap("[Abholung bestätigen]");
            phone.Answer("Achtung: Die Unterschrift wird", "Fortsetzen");
            phone.Answer("Bestätigt: Die Abholung wurde erfolgreich bestätigt", "OK");
            phone.Rows();
            phone.Tap("[Aktualisieren]");
            phone.Expect("~~ Daten abrufen");
            var rows = phone.Rows();
            // After the pickup is confirmed and the list is refreshed, A100 is expected to sort
            // below A107.
            Assert.True(rows.IndexOf("A100") > rows.IndexOf("A107"), rows);
        }

        [Fact]
        public void ImpressumAndAGB_FromLogin()
        {
            using var phone = new PhoneSession();
            phone.ToLogin();
            phone.Tap("[Impressum]");
            phone.Page("Impressum");
            phone.Tap("[Zurück]");
            phone.Page("Anmelden");
            phone.Tap("[AGB]");
            phone.Expect("opened: http://docs.example/assets/d_agb.pdf");
        }

        [Fact]
        public void Logout_FromJobList_BlanksCredentials()
        {
            using var phone = new PhoneSession();
            phone.Login();
            phone.Tap("toolbar [Abmelden]");
            phone.Page("Anmelden");
            Assert.Contains("\"username\":\"\",\"password\":\"\"", File.ReadAllText(Path.Combine(phone.Home, "properties.json")));
        }
    }
}
