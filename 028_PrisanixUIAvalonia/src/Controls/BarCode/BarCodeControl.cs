/*
 * Renders CodeText as a QR code bitmap shown by this Image control, and regenerates it when the
 * text or the control's size changes. Changes are merged into one refresh posted to the UI
 * dispatcher. That refresh picks a pixel size, has ZXing encode the text as raw BGRA pixels, and
 * copies them into a WriteableBitmap the control owns. Empty text, an empty result or any encoding
 * exception clears the image and releases the previous bitmap.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.Rendering;

namespace Prisanix.UI.Avalonia.Controls.BarCode
{
    public sealed class BarCodeControl : Image
    {
        /// <summary>
        /// Bitmap this control created and is showing; it is disposed whenever it is replaced or
        /// the image is cleared.
        /// </summary>
        private WriteableBitmap? _bitmap;
        /// <summary>
        /// True while a refresh is posted but has not yet run, so further changes in the meantime
        /// add no second post.
        /// </summary>
        private bool _refreshQueued;

        public static readonly StyledProperty<string> CodeTextProperty =
            AvaloniaProperty.Register<BarCodeControl, string>(nameof(CodeText), string.Empty,
                defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay);

        public BarCodeControl()
        {
            Stretch = Stretch.Uniform;
            StretchDirection = StretchDirection.Both;
        }

        public string CodeText
        {
            get => GetValue(CodeTextProperty);
            set => SetValue(CodeTextProperty, value ?? string.Empty);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == CodeTextProperty ||
                change.Property == BoundsProperty ||
                change.Property == WidthProperty ||
                change.Property == HeightProperty)
            {
                QueueRefresh();
            }
        }

        private void QueueRefresh()
        {
            if (_refreshQueued)
            {
                return;
            }

            _refreshQueued = true;
            // The flag is cleared before redrawing, so a change made during RefreshImage queues a
            // fresh refresh. Example: setting CodeText and Width in the same pass gives one redraw
            // at Render priority.
            Dispatcher.UIThread.Post(() =>
            {
                _refreshQueued = false;
                RefreshImage();
            }, DispatcherPriority.Render);
        }

        private void RefreshImage()
        {
            var text = CodeText ?? string.Empty;
            if (string.IsNullOrEmpty(text))
            {
                Source = null;
                DisposeBitmap();
                return;
            }

            // Each axis is sized separately, trying explicit size, then laid-out bounds, then
            // minimum size, then 250 pixels.
            var width = ResolvePixelSize(Bounds.Width, Width, MinWidth, 250);
            var height = ResolvePixelSize(Bounds.Height, Height, MinHeight, 250);

            try
            {
                var writer = new BarcodeWriterPixelData
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new QrCodeEncodingOptions
                    {
                        PureBarcode = true,
                        Margin = 0,
                        Height = height,
                        Width = width,
                        CharacterSet = "UTF-8"
                    }
                };

                var result = writer.Write(text);
                if (result?.Pixels == null || result.Width <= 0 || result.Height <= 0)
                {
                    Source = null;
                    DisposeBitmap();
                    return;
                }

                var bitmap = new WriteableBitmap(
                    new PixelSize(result.Width, result.Height),
                    new Vector(96, 96),
                    PixelFormat.Bgra8888,
                    AlphaFormat.Premul);

                using (var lockedBitmap = bitmap.Lock())
                {
                    // The encoder's bytes go into the locked buffer as one block, so their layout
                    // must match the Bgra8888 format chosen above.
                    Marshal.Copy(result.Pixels, 0, lockedBitmap.Address, result.Pixels.Length);
                }

                // The old bitmap is released only once the new one is filled, so an empty or
                // failed write is handled by the branches above instead.
                DisposeBitmap();
                _bitmap = bitmap;
                Source = bitmap;
            }
            catch
            {
                Source = null;
                DisposeBitmap();
            }
        }

        /// <summary>
        /// Returns the first positive, non-NaN value among the explicit size, the bounds and the
        /// minimum, rounded and at least 1; otherwise it returns the fallback. Example: explicit
        /// NaN with bounds 180.6 gives 181; all NaN or zero gives 250.
        /// </summary>
        private static int ResolvePixelSize(double bounds, double explicitSize, double minSize, int fallback)
        {
            if (!double.IsNaN(explicitSize) && explicitSize > 0)
            {
                return Math.Max(1, (int)Math.Round(explicitSize));
            }

            if (!double.IsNaN(bounds) && bounds > 0)
            {
                return Math.Max(1, (int)Math.Round(bounds));
            }

            if (!double.IsNaN(minSize) && minSize > 0)
            {
                return Math.Max(1, (int)Math.Round(minSize));
            }

            return fallback;
        }

        private void DisposeBitmap()
        {
            if (_bitmap is null)
            {
                return;
            }

            _bitmap.Dispose();
            _bitmap = null;
        }
    }
}
