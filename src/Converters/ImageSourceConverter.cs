/*
 * Turns a bound string into a MAUI ImageSource for XAML bindings. An absolute URL is loaded
 * remotely with cache-busting query parameters, and null gives null. Anything else, including a
 * non-string value or an exception while building the source, falls back to the bundled zwone.png.
 * ConvertBack can only recover a URL from a UriImageSource.
 */
using Microsoft.Maui.Controls;
using System;
using System.Globalization;

namespace MauiApp1.Converters
{
    public class ImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            try
            {
                // A non-string value becomes null here and so gets the fallback image.
                var urlPath = value as string;

                // 检查待转换的路径是否为有效的URL
                if (urlPath != null && Uri.IsWellFormedUriString(urlPath, UriKind.Absolute))
                {
                    // 可能你需要在内部URL加入一些动态及系统参数, 当前时间如下:
                    
                   int rnd = new Random().Next(10000);
                    // Timestamp plus random number make each URL distinct, e.g.
                    // "...png?t=20240101120000&rnd=4821", so images are refetched each time; a URL
                    // with a query already gets them after "&".
                    var imageUrl = new Uri($"{urlPath}{(urlPath.Contains('?') ? "&" : "?")}t={DateTime.Now:yyyyMMddHHmmss}&rnd={rnd}");
                    return ImageSource.FromUri(imageUrl); // 若是URL则加上时间戳和随机数后加载
                }
                else
                {
                    return ImageSource.FromFile("zwone.png");
                }

            }
            catch
            {
                return ImageSource.FromFile("zwone.png");
            }
        }


        /// <summary>
        /// A file or stream source has no URL to give back, so it maps to null; a recovered URL
        /// still carries the added t and rnd parameters.
        /// </summary>
        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ImageSource imageSource)
            {
                if (imageSource is UriImageSource uriImageSource)
                {
                    return uriImageSource.Uri.ToString();  // 返回URL
                }
            }
            return null;
        }
    }
}
