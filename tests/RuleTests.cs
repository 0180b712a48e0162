/*
 * Checks the app's rules in two ways: some tests call its code in this process, and others drive
 * the phone process through PhoneSession's screen commands. The in-process tests change static
 * GlobalVariables and process environment variables, and the next test sees those changes. That is
 * only sound because the assembly attribute turns off parallel test runs. Each PhoneSession starts
 * its services before the phone, and disposing it stops them and deletes the temporary folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IXVANIA.Models;
using IXVANIA.Services;
using IXVANIA.ViewModels;
using Xunit;

namespace Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The cases pin down the pattern rules: % matches any run, and _ matches exactly one
        /// character, so "A10" fails "%a10_%". Case is ignored ("Golf" matches "%golf%"). A pattern
        /// without % must cover the whole text. Brackets and dots are literal, so "a.b" does not
        /// match "axb".
        /// </summary>
        [Theory]
        [InlineData("VW Golf Kombi", "%golf%", true)]
        [InlineData("A100", "%a10_%", true)]
        [InlineData("A10", "%a10_%", false)]
        [InlineData("Golf Kombi", "golf", false)]
        [InlineData("Preis (netto)", "%(netto)%", true)]
        [InlineData("axb", "a.b", false)]
        public void Like_MatchesAsSqlLike(string text, string pattern, bool matches)
        {
            Assert.Equal(matches, VehicleOverviewPageViewModel.Like(text, pattern));
        }

        /// <summary>
        /// The steps run in order, and each one changes a single flag.
        /// </summary>
        [Fact]
        public void GetServiceAddress_Branches()
        {
            GlobalVariables.WebserviceHost = "https://p";
            GlobalVariables.WebserviceHostAndroid = "https://pa";
            GlobalVariables.WebserviceHostTest = "https://t";
            GlobalVariables.WebserviceHostTestAndroid = "https://ta";
            try
            {
                Phone.Platform.Init("Android");
                // With ConnectionFailed at 0, Android gets the Android host. Once ConnectionFailed
                // is 1, the next assertion expects the plain host.
                Assert.Equal("https://pa/TAX7Services/api/", GlobalVariables.GetServiceAddress());
                GlobalVariables.ConnectionFailed = 1;
                Assert.Equal("https://p/TAX7Services/api/", GlobalVariables.GetServiceAddress());
                GlobalVariables.USETEST = true;
                Assert.Equal("https://t/TAX7Services/api/", GlobalVariables.GetServiceAddress());
                GlobalVariables.ConnectionFailed = 0;
                Assert.Equal("https://ta/TAX7Services/api/", GlobalVariables.GetServiceAddress());
                Phone.Platform.Init("iOS");
                Assert.Equal("https://t/TAX7Services/api/", GlobalVariables.GetServiceAddress());
                GlobalVariables.USETEST = false;
                // TESTVERSION is expected to pick the test host just as USETEST does.
                GlobalVariables.TESTVERSION = true;
                Assert.Equal("https://t/TAX7Services/api/", GlobalVariables.GetServiceAddress());
                GlobalVariables.TESTVERSION = false;
                Assert.Equal("https://p/TAX7Services/api/", GlobalVariables.GetServiceAddress());
            }
            finally
            {
                // The flags are static and outlive this test, so they are reset even when an
                // assertion fails.
                GlobalVariables.USETEST = GlobalVariables.TESTVERSION = false;
                GlobalVariables.ConnectionFailed = 0;
            }
        }

        [Fact]
        public async Task GetVehicles_SortsByStatusThenDistance()
        {
            using var services = PhoneSession.ServicesOnly();
            Environment.SetEnvironmentVariable("IXVANIA_SERVICE_HOST", services.ProductionHost);
            Environment.SetEnvironmentVariable("IXVANIA_POSITION", "52.52,13.405");
            Phone.Platform.Init();
            GlobalVariables.UseProductionSystem();
            GlobalVariables.LoggedInUser = new User { Username = "fahrer1", Password = "geheim1", ID = "1001" };

            var vehicles = await new VehicleService().GetVehicles();

            // The expected order puts negative distances first (-2, then two -1), then ascending
            // distances. The last two vehicles have int.MaxValue.
            Assert.Equal(new[] { "A102", "A101", "A103", "A100", "A106", "A107", "A104", "A105" }, vehicles.Select(v => v.OrderNr));
            Assert.Equal(new[] { -2, -1, -1 }, vehicles.Take(3).Select(v => v.Distance));
            Assert.All(vehicles.Skip(6), v => Assert.Equal(int.MaxValue, v.Distance));
            var hannover = vehicles.Single(v => v.OrderNr == "A107");
            int kilometres = (int)GeoService.CalculateDistance(new Xamarin.Forms.Maps.Position(hannover.Latitude, hannover.Longitude), new Xamarin.Forms.Maps.Position(52.52, 13.405));
            Assert.InRange(kilometres, 240, 260);
            // The expected Distance is the straight-line kilometres plus 60. For example, 250 km
            // gives 310.
            Assert.Equal(kilometres + 60, hannover.Distance);
        }

        [Fact]
        public void Login_ErrorPaths()
        {
            using var phone = new PhoneSession();
            phone.ToLogin();
            phone.Type("entry Benutzername", "fahrer1");
            phone.Type("entry Passwort", "falsch");
            // Each failed login leaves the phone on the login page, so the next Type calls find
            // the same entries.
            phone.Tap("[Anmelden]");
            phone.Answer("Login fehlgeschlagen: Benutzername oder Passwort ist falsch.", "OK");
            phone.Type("entry Benutzername", "gesperrt");
            phone.Type("entry Passwort", "geheim3");
            phone.Tap("[Anmelden]");
            phone.Answer("Zugang gesperrt: Ihr Zugang ist gesperrt.", "OK");
            phone.Type("entry Benutzername", " ");
            phone.Type("entry Passwort", " ");
            phone.Tap("[Anmelden]");
            phone.Answer("Fehlende Daten", "Verstanden");
            // Production is the first service started, so killing it leaves the phone without a
            // reachable production host.
            phone.Production.Kill();
            phone.Type("entry Benutzername", "fahrer1");
            phone.Type("entry Passwort", "geheim1");
            phone.Tap("[Anmelden]");
            phone.Answer("Fehler: Der Server ist nicht erreichbar.", "OK");
        }

        [Fact]
        public void UpdateCheck_ForcedUpdate_StopsLogin_UnreadableVersion_LetsItPass()
        {
            // Both "1.0.3" and "1.1" are expected to force the update. The unreadable "beta" must
            // let the login reach the job list.
            using (var phone = new PhoneSession("IXVANIA_STORE_VERSION=1.0.3"))
            {
                phone.SignIn("fahrer1", "geheim1");
                phone.Answer("Neue Version verfügbar: Eine neue App-Version steht für Sie bereit. Um die App", "Jetzt aktualisieren");
                // Expect returns everything printed up to the store link, so the login text must
                // not appear before it.
                Assert.DoesNotContain("Einloggen", phone.Expect("opened: market://details?id=IXVANIA"));
            }
            using (var phone = new PhoneSession("IXVANIA_STORE_VERSION=1.1"))
            {
                phone.SignIn("fahrer1", "geheim1");
                phone.Answer("Neue Version verfügbar: Eine neue App-Version steht für Sie bereit. Um die App", "Jetzt aktualisieren");
            }
            using (var phone = new PhoneSession("IXVANIA_STORE_VERSION=beta"))
                Assert.Contains("Golf Kombi", phone.Login());
        }

        [Fact]
        public void QRScanner_SplitsTheCode()
        {
            using var phone = new PhoneSession();
            phone.ToLogin();
            phone.Tap("[QR-Code scannen]");
            // Before each scan the loop waits for the "QR-Code" page. Only "A101#1#2" is expected
            // to raise the invalid-code alert.
            foreach (var code in new[] { "A101#5101", "A101#x#7101", "A101#1#2", "A101##5101#7101" })
            {
                phone.Page("QR-Code");
                phone.Tap("[Scanner starten]");
                phone.Page("QR-Code scannen");
                phone.Type("scanner", code);
                if (code == "A101#1#2")
                    phone.Answer("Login fehlgeschlagen: Der QR-Code ist ungültig.", "OK");
            }
            // After the last code, the A101 detail page is expected.
            Assert.Contains("Audi A4 Avant", phone.Page("Auf.Nr.: A101"));
        }

        [Fact]
        public void Camera_OneVideoUnderTheSizeLimit_AndVisibilityFlags()
        {
            // PhoneSession.Dispose deletes this folder, because its path is passed in
            // IXVANIA_CAMERA.
            var camera = Directory.CreateTempSubdirectory("ixvania-camera").FullName;
            // The expected outcomes follow the file order. 1.mp4 has 51 × 1024 × 1024 = 53,477,376
            // bytes and should be rejected as too large. 2.mp4 is then accepted, 3.mp4 hits the
            // one-video rule, and 4.jpg is the photo.
            File.WriteAllBytes(Path.Combine(camera, "1.mp4"), new byte[51 * 1024 * 1024]);
            File.WriteAllBytes(Path.Combine(camera, "2.mp4"), new byte[2000]);
            File.WriteAllBytes(Path.Combine(camera, "3.mp4"), new byte[3000]);
            File.WriteAllBytes(Path.Combine(camera, "4.jpg"), new byte[400]);
            using var phone = new PhoneSession("IXVANIA_CAMERA=" + camera);
            phone.Login();
            phone.OpenJob("A102");
            phone.Tap("[Dokumentation]");
            // With no media yet, Send is expected to be inactive.
            phone.Expect("button [Senden] (inaktiv)");
            phone.Tap("[Video]");
            phone.Answer("Fehler: Das aufgenommene Video ist zu groß.", "OK");
            phone.Tap("[Video]");
            var videoOnly = phone.Page("Auf.Nr.: A102");
            Assert.Contains("image: 2000 Bytes", videoOnly);
            Assert.Contains("label: Bitte dokumentieren Sie", videoOnly);
            Assert.Contains("button [Senden] (inaktiv)", videoOnly);
            Assert.DoesNotContain("[Löschen]", videoOnly);
            phone.Tap("[Video]");
            phone.Answer("Fehler: Es ist nur eine Videoaufnahme pro Reklamationsfall möglich", "OK");
            phone.Tap("[Foto]");
            var withPhoto = phone.Page("Auf.Nr.: A102");
            Assert.Contains(">1: image: 400 Bytes", withPhoto);
            Assert.DoesNotContain("label: Bitte dokumentieren Sie", withPhoto);
            // The trailing newline makes sure the button line ends there and does not carry
            // "(inaktiv)".
            Assert.Contains("button [Senden]\n", withPhoto);
            phone.Tap("[Löschen]");
            var deleted = phone.Page("Auf.Nr.: A102");
            // Deleting should remove only the photo and keep the video.
            Assert.DoesNotContain("400 Bytes", deleted);
            Assert.Contains("image: 2000 Bytes", deleted);
        }

        [Fact]
        public void JobDetail_StatusFlags()
        {
            using var phone = new PhoneSession();
            phone.Login();
            // Each tuple lists what the detail page must show and what it must not show for that
            // order.
            foreach (var (order, shown, hidden) in new[]
            {
                ("A102", new[] { "Kamera: Dokumentation freigeschaltet", "[Dokumentation]" }, new[] { "[Reklamation]", "Gelb" }),
                ("A101", new[] { "Gelb: Reklamation in Bearbeitung", "[Reklamation]" }, new[] { "Kamera", "[Dokumentation]" }),
                ("A104", new string[0], new[] { "[Reklamation]", "Gelb", "Kamera" }),
                ("A100", new[] { "[Reklamation]", "[Abholung bestätigen]" }, new[] { "Gelb", "Kamera" }),
                ("A105", new string[0], new[] { "[Abholung bestätigen]" }),
            })
            {
                var detail = phone.OpenJob(order);
                Assert.All(shown, text => Assert.Contains(text, detail));
                Assert.All(hidden, text => Assert.DoesNotContain(text, detail));
                // Going back and waiting for the rows again gives OpenJob a fresh "== Aufträge =="
                // screen to search.
                phone.Send("back");
                phone.Rows();
            }
            phone.OpenJob("A103");
            // For A103, tapping Reklamation should ask for confirmation, which the test cancels.
            phone.Tap("[Reklamation]");
            phone.Answer("Reklamation abschließen", "Abbrechen");
        }
    }
}
