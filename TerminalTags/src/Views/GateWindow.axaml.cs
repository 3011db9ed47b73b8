/*
 * Shows a view inside a window sized for the current offer step, and shuts down the desktop
 * application if the window closes before MarkCompleted is called. ShowContent resizes the window
 * first and then places the view into the "Host" content control. Sizing converts the screen's
 * working area to scaled units, gets a preferred size from BravelyOfferWindowSizer, and centers
 * the window in physical pixels.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using BravelyAccount.Offer;

namespace TerminalTags.Views
{
   public partial class GateWindow : Window
   {
      /// <summary>
      /// Set only by MarkCompleted. If the window closes while this is false, the application ends.
      /// </summary>
      private bool _completed;
      private OfferWindowStep? _appliedStep;

      public GateWindow()
      {
         InitializeComponent();

         Closed += (_, _) =>
         {
            if (!_completed)
            {
               (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
            }
         };
      }

      public void ShowContent(Control view, OfferWindowStep step)
      {
         ApplyStepSize(step);
         var host = this.FindControl<ContentControl>("Host");
         if (host != null) host.Content = view;
      }

      private void ApplyStepSize(OfferWindowStep step)
      {
         // Repeating the step skips resizing, so the current size and position stay as they are.
         if (_appliedStep == step)
         {
            return;
         }

         // This is recorded before sizing is tried, so a failed attempt or a missing screen is not
         // retried for the same step.
         _appliedStep = step;

         try
         {
            var screenInfo = Screens?.ScreenFromWindow(this) ?? Screens?.Primary ?? Screens?.All.FirstOrDefault();
            if (screenInfo == null)
            {
               return;
            }

            // A scaling of zero or less is treated as 1. For example, a working area of 2880x1800
            // at scaling 2 becomes 1440x900.
            var scale = screenInfo.Scaling > 0 ? screenInfo.Scaling : 1;
            var screenWidth = screenInfo.WorkingArea.Width / scale;
            var screenHeight = screenInfo.WorkingArea.Height / scale;
            var size = BravelyOfferWindowSizer.Preferred(screenWidth, screenHeight, step);
            // The Offer step cannot be made smaller than its preferred size. Other steps can
            // shrink to 640x480, but never below the preferred size because of the Math.Min calls.
            var (minWidth, minHeight) = step == OfferWindowStep.Offer
               ? (size.Width, size.Height)
               : (640d, 480d);

            MinWidth = Math.Min(minWidth, size.Width);
            MinHeight = Math.Min(minHeight, size.Height);
            Width = size.Width;
            Height = size.Height;
            CenterOn(screenInfo, size, scale);
         }
         catch
         {
            // Fit must only be a sizing heuristic; startup should not fail if the display
            // reports unusual scaling data during early initialization or tests.
         }
      }

      private void CenterOn(Avalonia.Platform.Screen screenInfo, OfferWindowSize size, double scale)
      {
         var workingArea = screenInfo.WorkingArea;
         var windowWidth = size.Width * scale;
         var windowHeight = size.Height * scale;
         // For example, a 1920-pixel-wide area with a 1000-pixel window gives an offset of 460. A
         // window wider than the area is placed at the left edge.
         var x = workingArea.X + (int)Math.Max(0, (workingArea.Width - windowWidth) / 2);
         var y = workingArea.Y + (int)Math.Max(0, (workingArea.Height - windowHeight) / 2);
         Position = new PixelPoint(x, y);
      }

      public void MarkCompleted() => _completed = true;
   }
}
