using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Text.Json;
using System.Windows.Media;

namespace Garvira.Desktop.UI
{
    public static class UiSmoke
    {
        // Present the real window at several sizes and scales and render it to images.
        public static async Task<int> CaptureAsync(Window window, string product, string directory, Action? settings = null)
        {
            Directory.CreateDirectory(directory);
            var result = new List<object>();
            // Measure both ordinary and tall/wide starting windows plus high Windows
            // text/DPI (1.25/1.5/2). WPF's content transform is a visibility proxy
            // for larger layout metrics, not a claim that this display was scaled.
            var content = (FrameworkElement)window.Content;
            foreach (var (width,height,uiScale) in new[]{
                (980,620,1d),(1280,720,1d),(1366,728,1.25),(1366,728,1.5),(1366,728,2d),(1920,1040,1d),(3440,1400,1d)})
            {
                window.WindowState = WindowState.Normal;
                window.Width = width;
                window.Height = height;
                content.LayoutTransform = new ScaleTransform(uiScale,uiScale);
                // The delay hands control back to the dispatcher so the new size and transform
                // apply before layout is forced.
                await Task.Delay(150);
                window.UpdateLayout();
                content.UpdateLayout();
                // Record the initial compact state, then bring the primary action
                // into view when present.
                var initialPath = Path.Combine(directory,$"{product}-{width}x{height}-scale{uiScale.ToString(CultureInfo.InvariantCulture)}-initial.png");
                Render(window,initialPath);
                // Prefer the state a first user can act on: choose/confirm a missing
                // directory before the existing retryable preparation error.
                var primary = product=="launcher-folder" ? "ConfirmGameDirectoryButton" : product=="launcher-auth" ? "LoginButton" : product=="launcher" ? ((window.FindName("RetryButton") as FrameworkElement)?.IsVisible==true ? "RetryButton" : "ClientButton") : "";
                // Products with no listed primary action skip this scroll step.
                if (window.FindName(primary) is FrameworkElement primaryElement && primaryElement.IsVisible)
                {
                    primaryElement.BringIntoView();
                    await Task.Delay(100);
                    window.UpdateLayout();
                }
                var bounds = new List<object>();
                var anyClipped=false;
                // Every visible listed action must lie inside the content area.
                foreach (var name in new[]{"GameDirectoryInput","BrowseGameDirectoryButton","ConfirmGameDirectoryButton","ClientButton","RetryButton","LoginButton","SettingsButtonTop","StartLocalButton","StopLocalButton","PortBox"}) {
                    if (window.FindName(name) is not FrameworkElement element || !element.IsVisible) continue;
                    var position=element.TranslatePoint(new Point(),content);
                    // The one-unit tolerance absorbs sub-pixel rounding at the content edges.
                    var inside=position.X>=-1 && position.Y>=-1 && position.X+element.ActualWidth<=content.ActualWidth+1 && position.Y+element.ActualHeight<=content.ActualHeight+1;
                    // One element outside the content marks the whole size as clipped, which
                    // decides the return code.
                    anyClipped|=!inside;
                    bounds.Add(new {name,x=position.X,y=position.Y,width=element.ActualWidth,height=element.ActualHeight,fits=inside});
                }
                var resultPath = Path.Combine(directory,$"{product}-{width}x{height}-scale{uiScale.ToString(CultureInfo.InvariantCulture)}.png");
                Render(window,resultPath);
                // Record where the major workspace and console elements sit;
                // missing or hidden ones are recorded rather than required.
                var layoutElements = new[] {
                    "ClientWorkspace", "PreparationStatus", "PreparationConsole", "PreparationLog", "CompactGamePanel", "ServerConsole", "ConsoleList"
                };
                // A missing or hidden element is written with top -1 and height 0, so it never
                // fails the run.
                var layout=layoutElements.Select(name => window.FindName(name) is not FrameworkElement element || !element.IsVisible
                    ? new {name,top=-1.0,height=0.0,containerHeight=content.ActualHeight}
                    : new {name,top=element.TranslatePoint(new Point(),content).Y,height=element.ActualHeight,containerHeight=content.ActualHeight}).ToArray();
                // Keep the property name "clipped", because the return value reads it back by
                // reflection.
                result.Add(new {width,height,logicalScale=uiScale,clipped=anyClipped,bounds,layout,image=resultPath,initialImage=initialPath,caveat="Live WPF, simulated scaling. Initial and scrolled-to-primary-action captures; not physical per-monitor DPI."});
            }
            var tabs = window.FindName(product.StartsWith("launcher") ? "SettingsTabs" : "WorkspaceTabs") as TabControl;
            // The sign-in and folder screens have no tab pass. Other products skip it only when
            // there is neither a callback nor a tab control.
            if (product is "launcher-auth" or "launcher-folder" || (settings is null && tabs is null))
            {
            }
            else foreach (var scale in new[] { 1d, 2d })
            {
                // Render every settings or workspace tab at normal and double scale.
                window.Width = scale == 1 ? 1280 : 1366;
                window.Height = scale == 1 ? 720 : 728;
                content.LayoutTransform = new ScaleTransform(scale,scale);
                // The tab control is looked up once before this loop, so a TabControl that only
                // this callback creates is never enumerated.
                settings?.Invoke();
                if (tabs != null)
                    for (int index = 0; index < tabs.Items.Count; index++)
                    {
                        tabs.SelectedIndex = index;
                        await Task.Delay(100); window.UpdateLayout();
                        Render(window, Path.Combine(directory,$"{product}-{(product=="launcher" ? "settings" : "view")}-{index}-scale{scale}.png"));
                    }
            }
            // The JSON is written only after every capture succeeds. A blank-image exception from
            // Render leaves no report.
            File.WriteAllText(Path.Combine(directory,$"{product}-ui.json"),JsonSerializer.Serialize(result,new JsonSerializerOptions{WriteIndented=true}));
            // Returns 1 when any size had a clipped control, otherwise 0.
            return result.Any(entry => (bool)entry.GetType().GetProperty("clipped")!.GetValue(entry)!) ? 1 : 0;
        }
        internal static void Render(Window window, string path)
        {
            // Rendering one device pixel per layout unit is unambiguous and
            // still represents every control, spacing, contrast and clipping failure.
            var factor = 1d;
            // The size is at least one pixel, so RenderTargetBitmap always gets a positive size
            // even before layout.
            var width = Math.Max(1,(int)Math.Ceiling(window.ActualWidth*factor));
            var height = Math.Max(1,(int)Math.Ceiling(window.ActualHeight*factor));
            var target = new RenderTargetBitmap(width,height,96,96,System.Windows.Media.PixelFormats.Pbgra32); target.Render(window);
            var pixels = new byte[width*height*4];
            target.CopyPixels(pixels,width*4,0);
            // Alpha bytes are skipped, and only the first million colour bytes are examined. The
            // image counts as blank when all of them are zero.
            if (pixels.Where((_,index) => index%4 != 3).Take(1_000_000).All(value => value == 0))
                throw new InvalidOperationException("UI rendered a blank image.");
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(target));
            using var file = File.Create(path); encoder.Save(file);
        }
    }
}
