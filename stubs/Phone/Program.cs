// Stand-in for the phone (not served): starts the app on the platform stand-in and shows it as a
// text screen. See README.md for the commands it reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using IXVANIA;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;
using ZXing.Net.Mobile.Forms;

namespace Phone
{
    public static class Program
    {
        public static void Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            Platform.Init();
            App.ScreenHeight = 800;
            var screen = new Screen();
            Platform.Loop.Post(_ => new App(), null);
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var input = line;
                    Platform.Loop.Post(_ => screen.Handle(input), null);
                }
                Platform.Loop.Post(_ => Environment.Exit(0), null);
            }) { IsBackground = true }.Start();
            Platform.Loop.Run(screen.Render);
        }
    }

    /// <summary>Prints the page on show with its views numbered, prints alerts and operates the views by number.</summary>
    public class Screen
    {
        readonly List<AlertArguments> _alerts = new List<AlertArguments>();
        List<object> _items = new List<object>();
        string _last;

        public Screen()
        {
            // Alerts arrive through the MessagingCenter message that Page.DisplayAlert sends once
            // the page is platform-enabled, and are printed as a line instead of shown as a
            // dialog. The awaiting task stays open until Handle answers.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
            {
                lock (_alerts) _alerts.Add(alert);
                Console.WriteLine("!! " + alert.Title + ": " + alert.Message + " [" + string.Join(" / ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null)) + "]");
            });
        }

        static Application App => Application.Current;

        public void Render()
        {
            if (App?.MainPage == null) return;
            var items = new List<object>();
            var text = new StringBuilder();
            var modal = App.MainPage.Navigation.ModalStack.LastOrDefault();
            var shown = Inner(modal ?? App.MainPage);
            Enable(modal ?? App.MainPage);
            text.AppendLine("== " + shown.Title + " ==");
            Show(shown, items, text);
            if (modal == null && App.MainPage is MasterDetailPage master && master.IsPresented)
            {
                text.AppendLine("-- " + master.Master.Title + " --");
                Show(master.Master, items, text);
            }
            var screen = text.ToString();
            _items = items;
            // Unlike a screen, text is printed only when it has changed, so the idle call every
            // 100 ms stays quiet. _items is renewed first, so the numbers follow the latest
            // layout.
            if (screen == _last) return;
            _last = screen;
            Console.Write(screen);
        }

        static Page Inner(Page page) => page is MasterDetailPage master ? Inner(master.Detail) : page is NavigationPage navigation ? Inner(navigation.CurrentPage) : page;

        /// <summary>Marks the pages on show as shown by the platform, so that their alerts reach the screen.</summary>
        static void Enable(Page page)
        {
            for (; page != null; page = page is MasterDetailPage m ? m.Detail : (page as NavigationPage)?.CurrentPage)
            {
                page.IsPlatformEnabled = true;
                if (page is MasterDetailPage master) master.Master.IsPlatformEnabled = true;
            }
        }

        static void Show(Page page, List<object> items, StringBuilder text)
        {
            foreach (var item in page.ToolbarItems) Add(item, "toolbar [" + item.Text + "]", items, text);
            if (page is ContentPage content && content.Content != null) Walk(content.Content, items, text);
        }

        static void Add(object item, string line, List<object> items, StringBuilder text)
        {
            items.Add(item);
            text.AppendLine($"{items.Count,2} {line}");
        }

        static void Walk(Element element, List<object> items, StringBuilder text)
        {
            if (element is VisualElement visual && !visual.IsVisible) return;
            var off = element is VisualElement v && !v.IsEnabled ? " (inaktiv)" : "";
            var tap = element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? " (tap)" : "";
            switch (element)
            {
                case Label label: Add(label, "label: " + label.Text + tap, items, text); return;
                case Button button: Add(button, "button [" + button.Text + "]" + off, items, text); return;
                case Entry entry: Add(entry, "entry " + entry.Placeholder + ": " + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text) + off, items, text); return;
                case Editor editor: Add(editor, "editor " + editor.Placeholder + ": " + editor.Text + off, items, text); return;
                case SearchBar search: Add(search, "search " + search.Placeholder + ": " + search.Text, items, text); return;
                case Switch toggle: Add(toggle, "switch: " + (toggle.IsToggled ? "an" : "aus"), items, text); return;
                case Image image: Add(image, "image: " + Describe(image.Source) + tap, items, text); return;
                case Map map: Add(map, "map: " + string.Join("; ", map.Pins.Select(p => $"pin {p.Label} at {p.Position.Latitude:0.####},{p.Position.Longitude:0.####} ({p.Address})")), items, text); return;
                case ZXingScannerView scanner: Add(scanner, "scanner: " + (scanner.IsScanning && scanner.IsAnalyzing ? "scannt" : "aus"), items, text); return;
                case SignaturePadView pad: Add(pad, "signature pad: " + (pad.IsBlank ? "leer" : "unterschrieben"), items, text); return;
                case ListView list:
                    Add(list, "list" + (list.IsRefreshing ? " (lädt)" : ""), items, text);
                    Rows(list.ItemsSource, list.ItemTemplate, -1, text);
                    return;
                case CarouselView carousel:
                    Add(carousel, "gallery", items, text);
                    Rows(carousel.ItemsSource, carousel.ItemTemplate, carousel.Position, text);
                    return;
            }
            if (tap != "") Add(element, "tap", items, text);
            foreach (var child in ((IElementController)element).LogicalChildren) Walk(child, items, text);
        }

        static void Rows(System.Collections.IEnumerable source, DataTemplate template, int position, StringBuilder text)
        {
            var index = 0;
            foreach (var item in source ?? new object[0])
            {
                var content = template.CreateContent();
                var view = content is ViewCell cell ? cell.View : (View)content;
                view.BindingContext = item;
                var parts = new List<string>();
                Texts(view, parts);
                text.AppendLine($"   {(index == position ? ">" : " ")}{index}: {string.Join(" | ", parts)}");
                index++;
            }
        }

        static void Texts(Element element, List<string> parts)
        {
            if (element is Label label && !string.IsNullOrEmpty(label.Text)) parts.Add(label.Text);
            if (element is Image image) parts.Add("image: " + Describe(image.Source));
            foreach (var child in ((IElementController)element).LogicalChildren) Texts(child, parts);
        }

        static string Describe(ImageSource source)
        {
            if (source is StreamImageSource stream)
                using (var data = stream.Stream(CancellationToken.None).Result)
                    return data.Length + " Bytes";
            return source?.ToString() ?? "leer";
        }

        public void Handle(string line)
        {
            var answer = line.Trim();
            if (answer.Length == 0) return;
            lock (_alerts)
            {
                if (_alerts.Count > 0)
                {
                    var alert = _alerts[0];
                    // A dialog offers only its buttons, so while an alert waits, any other input
                    // is refused. Alerts are answered in the order they came.
                    if (answer != alert.Accept && answer != alert.Cancel)
                    {
                        Console.WriteLine("?? Bitte zuerst die Meldung beantworten: " + string.Join(" / ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null)));
                        return;
                    }
                    _alerts.RemoveAt(0);
                    alert.SetResult(answer == alert.Accept);
                    return;
                }
            }
            var words = line.TrimStart().Split(' ', 3);
            object item = words.Length > 1 && int.TryParse(words[1], out var n) && n >= 1 && n <= _items.Count ? _items[n - 1] : null;
            switch (words[0])
            {
                case "quit" when words.Length == 1: Environment.Exit(0); return;
                case "menu":
                    if (App.MainPage is MasterDetailPage master) master.IsPresented = !master.IsPresented;
                    return;
                case "back":
                    var top = App.MainPage.Navigation.ModalStack.LastOrDefault() ?? App.MainPage;
                    // As on Android, a back press that no page handles closes the app, here by
                    // ending the process.
                    if (!top.SendBackButtonPressed()) Environment.Exit(0);
                    return;
                case "tap" when item is Button button && button.IsEnabled: button.SendClicked(); return;
                case "tap" when item is ToolbarItem toolbar: ((IMenuItemController)toolbar).Activate(); return;
                case "tap" when item is ListView list: list.BeginRefresh(); return;
                case "tap" when item is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    foreach (var gesture in view.GestureRecognizers.OfType<TapGestureRecognizer>()) gesture.SendTapped(view);
                    return;
                case "type" when words.Length == 3:
                    switch (item)
                    {
                        case InputView input when input.IsEnabled: input.Text = words[2]; return;
                        // Typed text stands in for the camera, and every result is reported as a
                        // QR code.
                        case ZXingScannerView scanner: scanner.RaiseScanResult(words[2]); return;
                        // A file path stands in for drawing on the pad. A path that is not an
                        // existing file leaves the pad blank.
                        case SignaturePadView pad when File.Exists(words[2]): pad.SignatureFile = words[2]; _last = null; return;
                    }
                    break;
                case "pick" when words.Length == 3 && int.TryParse(words[2], out var row):
                    // The row is tapped by its index alone, with no cell, since no cells are built
                    // for rows here.
                    if (item is ListView rows) { rows.NotifyRowTapped(row, null); return; }
                    if (item is CarouselView carousel) { carousel.Position = row; return; }
                    break;
                case "switch" when item is Switch toggle: toggle.IsToggled = !toggle.IsToggled; return;
            }
            Console.WriteLine("?? " + answer);
        }
    }
}
