using Helpers;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using static System.Convert;
using Application = System.Windows.Forms.Application;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using TextReader = System.IO.TextReader;

namespace DiagramDesigner
{
    using DesignerItem = DiagramDesigner.Functionality.DesignerItem;
    /// <summary>
    /// 	<para>Provides information regarding the physical monitor.</para>
    /// </summary>
    public static class ClassSystem
    {
        public enum DeviceCap
        {
            VERTRES = 10,
            LOGPIXELSX = 88,
            LOGPIXELSY = 90,
            DESKTOPVERTRES = 117,
            DESKTOPHORZRES = 118,
        }
        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="hWnd">The h WND.</param>
        /// <param name="Msg">The MSG.</param>
        /// <param name="wParam">The w param.</param>
        /// <param name="lParam">The l param.</param>
        /// <returns></returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("Gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn
        (
            int nLeftRect,     // x-coordinate of upper-left corner
            int nTopRect,      // y-coordinate of upper-left corner
            int nRightRect,    // x-coordinate of lower-right corner
            int nBottomRect,   // y-coordinate of lower-right corner
            int nWidthEllipse, // width of ellipse
            int nHeightEllipse // height of ellipse
        );
        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
        [DllImport("User32.dll")]
        private static extern IntPtr MonitorFromPoint([In] System.Drawing.Point pt, [In] uint dwFlags);
        [DllImport("Shcore.dll")]
        private static extern IntPtr GetDpiForMonitor([In] IntPtr hmonitor, [In] DpiType dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// Expands the const file path.
        /// </summary>
        /// <param name="thispath">The original path.</param>
        /// <param name="currentdir">The current dir.</param>
        /// <returns></returns>
        internal static string ExpandConstFilePath(string thispath, string currentdir)
        {
            try
            {
                if (string.IsNullOrEmpty(thispath))
                    thispath = "";

                if (thispath.StartsWith("\\\\"))
                    return thispath;

                if (thispath.Length > 0)
                {
                    string pattern = @"\%(\w+)\%";
                    Regex r = new Regex(pattern);
                    foreach (Match g in r.Matches(thispath))
                    {
                        try
                        {
                            var variable = g.Groups[1].Value;
                            var value = Environment.GetEnvironmentVariable(variable);
                            if (value == null)
                            {
                                var specialfolder = Parse<Environment.SpecialFolder>(variable);
                                value = Environment.GetFolderPath(specialfolder);
                            }

                            thispath = thispath.Replace(g.Groups[0].Value, value);
                        }
                        catch { }
                    }
                    // относительный путь -> полный
                    if (thispath[1] != ':' && !thispath.StartsWith("\\\\"))
                    {
                        var tempdirectory = Path.GetFullPath(Path.Combine(currentdir, thispath));
                        thispath = tempdirectory;
                    }
                }
            }
            catch { }
            return thispath;
        }
        /// <summary>
        /// Parses the specified t.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static T Parse<T>(string value)
        {
            try
            {
                return (T)Enum.Parse(typeof(T), value);
            }
            catch { return default(T); }
        }
        /// <summary>
        /// 	<para>convert date time to unix timestamp</para>
        /// </summary>
        public static long ToUnixTimestamp(this DateTime d)
        {
            return (long)(d - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }
        /// <summary>
        /// 	<para>convert timestamp to local DataTime</para>
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(long unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            return dtDateTime;
        }
        /// <summary>
        /// Converts to unixtime.
        /// </summary>
        /// <param name="PasswordExpiration">The password expiration.</param>
        /// <returns></returns>
        public static long ToUnixTime(DateTime passwordExpiration)
        {
            var dateTimeOffset = new DateTimeOffset(passwordExpiration.ToUniversalTime());
            return dateTimeOffset.ToUnixTimeSeconds();
        }
        /// <summary>
        /// Messages the error.
        /// </summary>
        /// <param name="form">The form.</param>
        /// <param name="text">The text.</param>
        internal static void MessageError(this System.Windows.Forms.Form form, string text)
        {
            MessageBoxForm.Show(
                                  form,
                                  text,
                                  Infrastructure.Settings.Instance.DesignerName,
                                  MessageBoxButtons.OK,
                                  MessageBoxIcon.Error);
        }
        /// <summary>
        /// Messages the information.
        /// </summary>
        /// <param name="window">The window.</param>
        /// <param name="text">The text.</param>
        internal static void MessageInfo(this System.Windows.Window window, string text)
        {
            var result = MessageBoxWindow.Show(
                                  window,
                                  text,
                                  Infrastructure.Settings.Instance.DesignerName,
                                  System.Windows.MessageBoxButton.OK,
                                  System.Windows.MessageBoxImage.Information);
        }
        /// <summary>
        /// Messages the error.
        /// </summary>
        /// <param name="window">The window.</param>
        /// <param name="text">The text.</param>
        internal static void MessageError(this System.Windows.Window window, string text)
        {
            var result = MessageBoxWindow.Show(
                                  window,
                                  text,
                                  Infrastructure.Settings.Instance.DesignerName,
                                  System.Windows.MessageBoxButton.OK,
                                  System.Windows.MessageBoxImage.Error);
        }
        /// <summary>
        /// Gets the substring between two markers.
        /// </summary>
        /// <param name="html">The source text.</param>
        /// <param name="text1">The start marker.</param>
        /// <param name="text2">The end marker.</param>
        /// <returns></returns>
        internal static string GetSubString(string html, string text1, string text2)
        {
            try
            {
                int index1 = html.IndexOf(text1);
                if (index1 < 0)
                    return "";

                index1 += text1.Length;

                int index2 = html.IndexOf(text2, index1);
                if (index2 < 0)
                    return "";

                return html.Substring(index1, index2 - index1);
            }
            catch { return ""; }
        }
        /// <summary>
        /// Toes the int32.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static int ToInt32(object value)
        {
            if (value == null)
                return -1;
            return ToInt32(value.ToString());
        }
        /// <summary>
        /// Toes the int32.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static int ToInt32(this string value)
        {
            if (value.ToLower() == "false") value = "0";
            if (value.ToLower() == "true") value = "1";
            value = HexToDec(value);
            int result = 0;
            return int.TryParse(value.ToString(), out result) ? result : -1;
        }
        /// <summary>
        /// To the int64.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static long ToInt64(object value)
        {
            if (value == null)
                return -1;
            return ToInt64(value.ToString());
        }
        /// <summary>
        /// To the int64.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static long ToInt64(string value)
        {
            if (value.ToLower() == "false") value = "0";
            if (value.ToLower() == "true") value = "1";
            long result = 0;
            return long.TryParse(value, out result) ? result : -1;
        }
        /// <summary>
        /// Toes the int32.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static byte ToByte(string value)
        {
            if (value.ToLower() == "false") value = "0";
            if (value.ToLower() == "true") value = "1";
            value = HexToDec(value);
            byte result = 0;
            return byte.TryParse(value.ToString(), out result) ? result : (byte)0;
        }
        /// <summary>
        /// Toes the dec.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static string HexToDec(string value)
        {
            value = value.ToUpper().Trim();
            if (!value.StartsWith("0X")) return value;
            int result = 0;
            return int.TryParse(value.Substring(2),
              System.Globalization.NumberStyles.HexNumber,
              CultureInfo.CurrentCulture, out result) ? result.ToString() : value;
        }
        /// <summary>
        /// Messages the warning.
        /// </summary>
        /// <param name="form">The form.</param>
        /// <param name="text">The text.</param>
        internal static void MessageWarning(this System.Windows.Forms.Form form, string text)
        {
            System.Windows.Forms.MessageBox.Show(
                                  form,
                                  text,
                                  Infrastructure.Settings.Instance.DesignerName,
                                  MessageBoxButtons.OK,
                                  MessageBoxIcon.Warning);
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="DateValue">The date value.</param>
        /// <returns></returns>
        internal static string ToString(DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }
        /// <summary>
        /// Toes the date time.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="defaultnow">if set to <c>true</c> [defaultnow].</param>
        /// <returns></returns>
        internal static DateTime ToDateTime(this string value, bool defaultnow = false)
        {
            try
            {
                return System.DateTime.ParseExact(value,
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);
            }
            catch { }
            return defaultnow ? DateTime.Now : DateTime.MinValue;
        }
        /// <summary>
        /// Clears the directory.
        /// </summary>
        /// <param name="path">The path.</param>
        internal static void ClearDirectory(string path)
        {
            if (!Directory.Exists(path)) return;
            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
                try
                {
                    File.Delete(file);
                }
                catch { }
            string[] dirs = Directory.GetDirectories(path);
            foreach (string dir in dirs)
                try
                {
                    Directory.Delete(dir, true);
                }
                catch { }
        }
        /// <summary>
        /// Trims all.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static string TrimAll(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            StringBuilder builder = new StringBuilder();
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                    builder.Append(c);
            }
            return builder.ToString();
        }
        /// <summary>
        /// To the hash.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static string ToHash(string value)
        {
            try
            {
                using (SHA256 sha256Hash = SHA256.Create())
                {
                    byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(value));
                    var builder = new StringBuilder();
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        builder.Append(bytes[i].ToString("x2"));
                    }
                    return builder.ToString();
                }
            }
            catch { }
            return value;
        }
        /// <summary>
        /// Moves the specified list.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list">The list.</param>
        /// <param name="oldIndex">The old index.</param>
        /// <param name="newIndex">The new index.</param>
        public static void Move<T>(this List<T> list, int oldIndex, int newIndex)
        {
            var item = list[oldIndex];

            list.RemoveAt(oldIndex);
            list.Insert(newIndex, item);
        }
        /// <summary>
        /// Moves the last.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list">The list.</param>
        /// <param name="oldIndex">The old index.</param>
        public static void MoveLast<T>(this List<T> list, int oldIndex)
        {
            var item = list[oldIndex];

            list.RemoveAt(oldIndex);
            list.Add(item);
        }
        /// <summary>
        /// Removes the bom.
        /// </summary>
        /// <param name="bufRead">The buf read.</param>
        /// <param name="bufLenght">The buf lenght.</param>
        /// <returns></returns>
        internal static byte[] RemoveBOM(byte[] bufRead, int bufLenght)
        {
            byte[] buf = new byte[bufLenght];
            Buffer.BlockCopy(bufRead, 0, buf, 0, buf.Length);
            if (buf.Length < 3)
            {
                return buf;
            }

            try
            {
                // UTF-8-BOM: EF BB BF
                if (buf[0] == 0xEF && buf[1] == 0xBB && buf[2] == 0xBF)
                {
                    var result = new byte[buf.Length - 3];
                    Buffer.BlockCopy(buf, 3, result, 0, result.Length);
                    return result;
                }
            }
            catch { }
            return buf;
        }
        /// <summary>
        /// Messages the question.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        internal static DialogResult MessageQuestion(string text)
        {
            return System.Windows.Forms.MessageBox.Show(
                       text,
                       Infrastructure.Settings.Instance.DesignerName,
                       MessageBoxButtons.YesNo,
                       MessageBoxIcon.Question);
        }
        /// <summary>
        /// Messages the question.
        /// </summary>
        /// <param name="form">The form.</param>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        internal static DialogResult MessageQuestion(this System.Windows.Forms.Form form, string text)
        {
            return MessageBoxForm.Show(
                                  form,
                                  text,
                                  Infrastructure.Settings.Instance.DesignerName,
                                  MessageBoxButtons.YesNo,
                                  MessageBoxIcon.Question);
        }
        /// <summary>
        /// Messages the question.
        /// </summary>
        /// <param name="window">The window.</param>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        internal static System.Windows.MessageBoxResult MessageQuestion(this System.Windows.Window window, string text)
        {
            return MessageBoxWindow.Show(
                                  window,
                                  text,
                                  Infrastructure.Settings.Instance.DesignerName,
                                  System.Windows.MessageBoxButton.YesNo,
                                  System.Windows.MessageBoxImage.Question);
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="index">The index.</param>
        /// <param name="count">The count.</param>
        /// <returns></returns>
        internal static string ToString(byte[] buffer, int index, int count)
        {
            StringBuilder s = new StringBuilder();
            try
            {
                for (int i = index; i < count; i++)
                {
                    if (s.Length > 0)
                        s.Append(",");
                    s.Append(buffer[i].ToString());
                }
            }
            catch { }
            return s.ToString();
        }
        /// <summary>
        /// Toes the float.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static float ToFloat(string value)
        {
            value = value.Replace(',', '.');
            float result = 0;
            return float.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : (float)0;
        }
        /// <summary>
        /// To the double.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static double ToDouble(object value)
        {
            if (value == null)
                return 0;
            return ToDouble(value.ToString());
        }
        /// <summary>
        /// To the double.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static double ToDouble(string value)
        {
            value = value.Replace(',', '.');
            double result = 0;
            return double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : (double)0;
        }
        /// <summary>
        /// Toes the date.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static System.DateTime ToDate(string value)
        {
            try
            {
                string[] tempvalue = value.Split('_');
                if (!(tempvalue.Length < 3))
                    return new System.DateTime(ClassSystem.ToInt32(tempvalue[0]),
                        ClassSystem.ToInt32(tempvalue[1]), ClassSystem.ToInt32(tempvalue[2]), 1, 1, 1);
            }
            catch { }
            return new System.DateTime(1, 1, 1, 1, 1, 1);
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <returns></returns>
        internal static string ToString(string[] list, char deliver)
        {
            StringBuilder s = new StringBuilder();
            foreach (var item in list)
                s.Append(item + deliver);
            if (s.Length > 0)
                s.Remove(s.Length - 1, 1);
            return s.ToString();
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <returns></returns>
        internal static string ToString(byte[] list, char deliver)
        {
            StringBuilder s = new StringBuilder();
            foreach (var item in list)
                s.Append(item.ToString() + deliver);
            if (s.Length > 0)
                s.Remove(s.Length - 1, 1);
            return s.ToString();
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <returns></returns>
        internal static string ToString(bool[] list, char deliver)
        {
            StringBuilder s = new StringBuilder();
            foreach (var item in list)
                s.Append(item.ToString() + deliver);
            if (s.Length > 0)
                s.Remove(s.Length - 1, 1);
            return s.ToString();
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="deliver">The deliver.</param>
        /// <returns></returns>
        internal static string ToString(float[] list, char deliver)
        {
            StringBuilder s = new StringBuilder();
            foreach (var item in list)
                s.Append(item.ToString() + deliver);
            if (s.Length > 0)
                s.Remove(s.Length - 1, 1);
            return s.ToString();
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="deliver">The deliver.</param>
        /// <param name="maxcount">The maxcount.</param>
        /// <returns></returns>
        internal static string ToString(byte[] list, char deliver, int maxcount)
        {
            StringBuilder s = new StringBuilder();
            int i = 0;
            foreach (var item in list)
            {
                s.Append(item.ToString() + deliver);
                i++;
                if (i == maxcount) break;
            }
            if (s.Length > 0)
                s.Remove(s.Length - 1, 1);
            return s.ToString();
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="deliver">The deliver.</param>
        /// <param name="maxcount">The maxcount.</param>
        /// <returns></returns>
        internal static string ToString(float[] list, char deliver, int maxcount)
        {
            StringBuilder s = new StringBuilder();
            int i = 0;
            foreach (var item in list)
            {
                s.Append(item.ToString() + deliver);
                i++;
                if (i == maxcount) break;
            }
            if (s.Length > 0)
                s.Remove(s.Length - 1, 1);
            return s.ToString();
        }
        /// <summary>
        /// To the boolean.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static bool ToBoolean(this string value)
        {
            if (value == null)
                return false;
            bool result;
            return bool.TryParse(value.ToString(), out result) ? result : false;
        }
        /// <summary>
        /// To the boolean.
        /// </summary>
        /// <param name="valueobj">The valueobj.</param>
        /// <returns></returns>
        internal static bool ToBoolean(object valueobj)
        {
            string value = valueobj != null ? valueobj.ToString() : "False";
            bool result;
            return bool.TryParse(value.ToString(), out result) ? result : false;
        }

        /// <summary>
        /// Clears the XML.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        internal static string ClearXml(string text)
        {
            return text.Replace("<", "").Replace(">", "").Replace("/", "");
        }
        /// <summary>
        /// Messages the information.
        /// </summary>
        /// <param name="form">The form.</param>
        /// <param name="text">The text.</param>
        internal static void MessageInformation(this System.Windows.Forms.Form form, string text)
        {
            System.Windows.Forms.MessageBox.Show(
                                  form,
                                  text,
                                  Infrastructure.Settings.Instance.DesignerName,
                                  MessageBoxButtons.OK,
                                  MessageBoxIcon.Information);
        }
        /// <summary>
        /// To the date time.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static System.DateTime ToDateTime(object value)
        {
            try
            {
                return System.DateTime.Parse(value.ToString());
            }
            catch { }
            return new System.DateTime(0);
        }
        /// <summary>
        /// To the string array.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="deliver">The deliver.</param>
        /// <returns></returns>
        internal static string[] ToStringArray(string value, char deliver)
        {
            List<string> result = new List<string>();
            string[] rows = value.Split(deliver);
            foreach (var vale in rows)
                result.Add(vale);
            return result.ToArray();
        }
        /// <summary>
        /// To the int16.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static short ToInt16(string value)
        {
            if (value.ToLower() == "false") value = "0";
            if (value.ToLower() == "true") value = "1";
            short result = 0;
            return short.TryParse(value.ToString(), out result) ? result : (short)-1;
        }
        /// <summary>
        /// To the single.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static float ToSingle(string value)
        {
            float.TryParse(value, out float res);
            return res;
        }
        /// <summary>
        /// Gets the CLSID.
        /// </summary>
        /// <param name="blockid">The blockid.</param>
        /// <returns></returns>
        internal static string GetCLSID(string blockid)
        {
            try
            {
                if (blockid == null) return null;
                if (blockid.Length < 32) return blockid;
                var tempid = blockid.Substring(blockid.Length - 32);

                tempid = tempid.Insert(8, "-");
                tempid = tempid.Insert(13, "-");
                tempid = tempid.Insert(18, "-");
                tempid = tempid.Insert(23, "-");
                return tempid;
            }
            catch { return blockid; }
        }
        /// <summary>
        /// Draws the rounded rectangle.
        /// </summary>
        /// <param name="gfx">The GFX.</param>
        /// <param name="Bounds">The bounds.</param>
        /// <param name="CornerRadius">The corner radius.</param>
        /// <param name="DrawPen">The draw pen.</param>
        /// <param name="FillColor">Color of the fill.</param>
        internal static void DrawRoundedRectangle(Graphics gfx, System.Drawing.Rectangle Bounds, int CornerRadius, System.Drawing.Pen DrawPen, System.Drawing.Color FillColor)
        {
            int strokeOffset = Convert.ToInt32(Math.Ceiling(DrawPen.Width));
            Bounds = System.Drawing.Rectangle.Inflate(Bounds, -strokeOffset, -strokeOffset);
            DrawPen.EndCap = DrawPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
            System.Drawing.Drawing2D.GraphicsPath gfxPath = new System.Drawing.Drawing2D.GraphicsPath();
            gfxPath.AddArc(Bounds.X, Bounds.Y, CornerRadius, CornerRadius, 180, 90);
            gfxPath.AddArc(Bounds.X + Bounds.Width - CornerRadius, Bounds.Y, CornerRadius, CornerRadius, 270, 90);
            gfxPath.AddArc(Bounds.X + Bounds.Width - CornerRadius, Bounds.Y + Bounds.Height - CornerRadius, CornerRadius, CornerRadius, 0, 90);
            gfxPath.AddArc(Bounds.X, Bounds.Y + Bounds.Height - CornerRadius, CornerRadius, CornerRadius, 90, 90);
            gfxPath.CloseAllFigures();
            gfx.FillPath(new SolidBrush(FillColor), gfxPath);
            gfx.DrawPath(DrawPen, gfxPath);
        }
        /// <summary>
        /// Cuts the text.
        /// </summary>
        /// <param name="font">The font.</param>
        /// <param name="text">The text.</param>
        /// <param name="tempwidth">The tempwidth.</param>
        /// <returns></returns>
        internal static string CutText(Font font, string text, int tempwidth)
        {
            if (text == null) return "";
            if (text.Length == 0)
                return text;
            string result = "";
            string[] rows = text.Split(' ');
            for (int irow = 0; irow < rows.Length; irow++)
            {
                if (System.Windows.Forms.TextRenderer.MeasureText((result + " " + rows[irow]), font).Width < tempwidth)
                {
                    if (result.Length > 0)
                        result += " ";
                    result += rows[irow];
                }
                else
                {
                    result += Environment.NewLine;
                    result += rows[irow];
                }
            }
            return result;
        }
        /// <summary>
        /// Cuts the text.
        /// </summary>
        /// <param name="font">The font.</param>
        /// <param name="text">The text.</param>
        /// <param name="tempwidth">The tempwidth.</param>
        /// <returns></returns>
        internal static string GetOneLineText(Font font, string text, int tempwidth, Graphics gr = null)
        {
            if (text == null) return "";
            if (text.Length == 0)
                return text;
            string result = "";
            int w = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (gr == null)
                {
                    w = System.Windows.Forms.TextRenderer.MeasureText((result + text[i]), font).Width;
                }
                else
                {
                    w = (int)gr.MeasureString(result + text[i], font).Width;
                }
                if (w < tempwidth)
                {
                    result += text[i].ToString();
                }
                else
                    return result;
            }
            return result;
        }
        /// <summary>
        /// To the point.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static System.Drawing.Point ToPoint(string value)
        {
            try
            {
                string[] values = value.Split(',');
                return new System.Drawing.Point(ToInt32(values[0].Trim()), ToInt32(values[1].Trim()));
            }
            catch { }
            return System.Drawing.Point.Empty;
        }
        /// <summary>
        /// To the size.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static System.Drawing.Size ToSize(string value)
        {
            try
            {
                string[] values = value.Split(',');
                return new System.Drawing.Size(ToInt32(values[0]), ToInt32(values[1]));
            }
            catch { }
            return System.Drawing.Size.Empty;
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static string ToString(System.Drawing.Point value)
        {
            return value.X + "," + value.Y;
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static string ToString(System.Drawing.Size value)
        {
            return value.Width + "," + value.Height;
        }
        /// <summary>
        /// Removes the invalid filename characters.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns></returns>
        public static string RemoveInvalidFilenameCharacters(string filename)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                List<char> invalidFileAndPathChars = new List<char>();
                invalidFileAndPathChars.AddRange("\"#%&*/:<>?\\{|}~".ToCharArray());
                invalidFileAndPathChars.AddRange(System.IO.Path.GetInvalidPathChars());
                invalidFileAndPathChars.AddRange(System.IO.Path.GetInvalidFileNameChars());
                invalidFileAndPathChars.AddRange(new char[] { Path.PathSeparator, Path.AltDirectorySeparatorChar });

                for (int i = 0; i < invalidFileAndPathChars.Count; i++)
                {
                    filename = filename.Replace(invalidFileAndPathChars[i].ToString(), string.Empty);
                }
            }
            return filename;
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="arraydata">The arraydata.</param>
        /// <param name="maxcount">The maxcount.</param>
        /// <returns></returns>
        internal static string ToString(byte[] arraydata, int maxcount)
        {
            int endcount = (arraydata.Length < maxcount) ? arraydata.Length : maxcount;
            return System.Text.Encoding.Default.GetString(arraydata, 0, endcount).Replace("\0", "");
        }
        /// <summary>
        /// To the array.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static byte[] ToByteArray(string value, int maxcount)
        {
            byte[] result = new byte[maxcount];
            int endcount = (value.Length < maxcount) ? value.Length : maxcount;
            while (endcount > 0 && System.Text.Encoding.Default.GetByteCount(value.ToCharArray(), 0, endcount) > maxcount)
                endcount--;
            System.Text.Encoding.Default.GetBytes(value, 0, endcount, result, 0);
            return result;
        }
        /// <summary>
        /// To the array.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static byte[] ToByteArray(string value, char deliver)
        {
            List<byte> result = new List<byte>();
            string[] rows = value.Split(deliver);
            foreach (var vale in rows)
                if (vale.Length != 0)
                    result.Add(ToByte(vale));
            return result.ToArray();
        }
        /// <summary>
        /// Toes the boolean array.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="deliver">The deliver.</param>
        /// <returns></returns>
        internal static bool[] ToBooleanArray(string value, char deliver)
        {
            List<bool> result = new List<bool>();
            string[] rows = value.Split(deliver);
            foreach (var vale in rows)
                if (vale.Length != 0)
                    result.Add(ClassSystem.ToBoolean(vale));
            return result.ToArray();
        }
        /// <summary>
        /// To the single array.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="deliver">The deliver.</param>
        /// <returns></returns>
        internal static float[] ToFloatArray(string value, char deliver)
        {
            List<float> result = new List<float>();
            string[] rows = value.Split(deliver);
            foreach (var vale in rows)
                if (vale.Length != 0)
                    result.Add(ToFloat(vale));
            return result.ToArray();
        }
        /// <summary>
        /// To the int32 array.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="deliver">The deliver.</param>
        /// <returns></returns>
        internal static int[] ToInt32Array(string value, char deliver)
        {
            List<int> result = new List<int>();
            string[] rows = value.Split(deliver);
            foreach (var vale in rows)
                if (vale.Length != 0)
                    result.Add(ToInt32(vale));
            return result.ToArray();
        }
        /// <summary>
        /// To the int16 array.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="deliver">The deliver.</param>
        /// <returns></returns>
        internal static short[] ToInt16Array(string value, char deliver)
        {
            List<short> result = new List<short>();
            string[] rows = value.Split(deliver);
            foreach (var vale in rows)
                if (vale.Length != 0)
                    result.Add(ToInt16(vale));
            return result.ToArray();
        }
        /// <summary>
        /// Initializes the specified array.
        /// </summary>
        /// <param name="array">The array.</param>
        internal static void Initialize(ref string[] array)
        {
            int length = array.GetLength(0);
            for (int ir = 0; ir < length; ++ir)
                array[ir] = "";
        }
        /// <summary>
        /// Initializes the specified array.
        /// </summary>
        /// <param name="array">The array.</param>
        internal static void Initialize(ref string[,] array)
        {
            int r = array.GetLength(0);
            int c = array.GetLength(1);
            for (int ir = 0; ir < r; ++ir)
            {
                for (int ic = 0; ic < c; ++ic)
                    array[ir, ic] = "";
            }
        }
        /// <summary>
        /// Crypts the specified text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static string Crypt(this string text)
        {
            try
            {
                return Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.Unicode.GetBytes(text), s_additionalEntropy, DataProtectionScope.LocalMachine));
            }
            catch { return ""; }
        }
        /// <summary>
        /// Decrypts the specified text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static string Decrypt(this string text)
        {
            try
            {
                return System.Text.Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), s_additionalEntropy, DataProtectionScope.LocalMachine));
            }
            catch { return ""; }
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="deliver">The deliver.</param>
        /// <returns></returns>
        internal static string ToString(double[] list, char deliver)
        {
            StringBuilder s = new StringBuilder();
            foreach (var item in list)
                s.Append(((float)item).ToString() + deliver);
            if (s.Length > 0)
                s.Remove(s.Length - 1, 1);
            return s.ToString();
        }
        /// <summary>
        /// To the base64.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static string ToBase64(this string value)
        {
            try
            {
                return ToBase64String(Encoding.UTF8.GetBytes(value));
            }
            catch { return value; }
        }
        /// <summary>
        /// To the base64 file.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns></returns>
        internal static string ToBase64File(string fileName)
        {
            try
            {
                return Convert.ToBase64String(File.ReadAllBytes(fileName));
            }
            catch { return ""; }
        }
        /// <summary>
        /// From the base64.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static string FromBase64(this string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch { return value; }
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="deliver">The deliver.</param>
        /// <param name="maxcount">The maxcount.</param>
        /// <returns></returns>
        internal static string ToString(short[] list, char deliver, int maxcount)
        {
            StringBuilder s = new StringBuilder();
            int i = 0;
            foreach (var item in list)
            {
                s.Append(item.ToString() + deliver);
                i++;
                if (i == maxcount) break;
            }
            if (s.Length > 0)
                s.Remove(s.Length - 1, 1);
            return s.ToString();
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="deliver">The deliver.</param>
        /// <param name="maxcount">The maxcount.</param>
        /// <returns></returns>
        internal static string ToString(int[] list, char deliver, int maxcount)
        {
            StringBuilder s = new StringBuilder();
            int i = 0;
            foreach (var item in list)
            {
                s.Append(item.ToString() + deliver);
                i++;
                if (i == maxcount) break;
            }
            if (s.Length > 0)
                s.Remove(s.Length - 1, 1);
            return s.ToString();
        }
        /// <summary>
        /// Proporcien the specified x1.
        /// </summary>
        /// <param name="x1">The x1.</param>
        /// <param name="x">The x.</param>
        /// <param name="x2">The x2.</param>
        /// <param name="y1">The y1.</param>
        /// <param name="y2">The y2.</param>
        /// <returns></returns>
        internal static int Proporcien(int x1, int x, int x2, int y1, int y2)
        {
            int px2 = (x2 - x1);
            int px1 = (x - x1);
            if (px2 == 0)
                return y1;
            int py2 = (y2 - y1) * px1 / px2;
            py2 += y1;
            return py2;
        }
        /// <summary>
        /// Proporciens the specified x1.
        /// </summary>
        /// <param name="x1">The x1.</param>
        /// <param name="x">The x.</param>
        /// <param name="x2">The x2.</param>
        /// <param name="y1">The y1.</param>
        /// <param name="y2">The y2.</param>
        /// <returns></returns>
        internal static float Proporcien(float x1, float x, float x2, float y1, float y2)
        {
            float px2 = (x2 - x1);
            float px1 = (x - x1);
            if (Math.Round(px2) == 0) return y1;
            float py2 = (y2 - y1) * (px1 / px2);
            py2 += y1;
            return py2;
        }
        /// <summary>
        /// Lerps the specified value1.
        /// </summary>
        /// <param name="value1">The value1.</param>
        /// <param name="value2">The value2.</param>
        /// <param name="amount">The amount.</param>
        /// <returns></returns>
        internal static float Lerp(float value1, float value2, float amount)
        {
            return value1 + (value2 - value1) * amount;
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        internal static string ToString(object obj)
        {
            if (obj == null) return "";
            return obj.ToString();
        }
        /// <summary>
        /// To the int64.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static long ToLong(string value)
        {
            if (value.ToLower() == "false") value = "0";
            if (value.ToLower() == "true") value = "1";
            value = HexToDec(value);
            long result = 0;
            return long.TryParse(value.ToString(), out result) ? result : -1;
        }
        /// <summary>
        /// To the ansi.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns></returns>
        internal static string ToAnsi(string fileName)
        {
            return System.Text.Encoding.Default.GetString(System.Text.Encoding.UTF8.GetBytes(fileName));
        }
        /// <summary>
        /// To the off.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns></returns>
        internal static string ToUtf8(string fileName)
        {
            return System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Default.GetBytes(fileName));
        }
        /// <summary>
        /// Gets the unique id.
        /// </summary>
        /// <param name="count">The count.</param>
        /// <returns></returns>
        internal static string GetUniqueId(int count)
        {
            return System.Guid.NewGuid().ToString().ToLower().Replace("-", "").Substring(0, count);
        }
        /// <summary>
        /// Directories the copy.
        /// </summary>
        /// <param name="sourceDirName">Name of the source dir.</param>
        /// <param name="destDirName">Name of the dest dir.</param>
        /// <param name="copySubDirs">if set to <c>true</c> [copy sub dirs].</param>
        internal static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                return;
            }

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                try
                {
                    string temppath = Path.Combine(destDirName, file.Name);
                    file.CopyTo(temppath, true);
                }
                catch { }
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
        /// <summary>
        /// Calculates the hash.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns></returns>
        internal static string CalculateHash(string fileName)
        {
            try
            {
                if (!File.Exists(fileName)) return "Not found";
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(fileName))
                {
                    var hash = md5.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch { return "Error"; }
        }
        /// <summary>
        /// Directories the delete.
        /// </summary>
        /// <param name="path">The path.</param>
        internal static void DirectoryDelete(string path)
        {
            try
            {
                Directory.Delete(path, true);
            }
            catch { }
        }
        /// <summary>
        /// Gets the result document.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <returns></returns>
        internal static string GetResultDocument(XmlDocument document)
        {
            if (document == null) return "";
            XmlNode nodeResult = document.SelectSingleNode(".//result");
            if (nodeResult == null) return "";
            else return nodeResult.InnerText;
        }
        /// <summary>
        /// To the string.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="deliver">The deliver.</param>
        /// <returns></returns>
        internal static string ToString(List<string> list, char deliver)
        {
            StringBuilder s = new StringBuilder();
            foreach (var item in list)
                s.Append(item + deliver);
            if (s.Length > 0)
                s.Remove(s.Length - 1, 1);
            return s.ToString();
        }
        /// <summary>
        /// Gets the domain.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
        internal static string GetDomain(string url)
        {
            try
            {
                return new Uri(url).Host;
            }
            catch { }
            return "!unknown!";
        }
        /// <summary>
        /// Servers the certificate validation callback.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="certificate">The certificate.</param>
        /// <param name="chain">The chain.</param>
        /// <param name="sslPolicyErrors">The SSL policy errors.</param>
        /// <returns></returns>
        private static bool RemoteServerCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        /// <summary>
        /// Waits the close program.
        /// </summary>
        /// <param name="filename">The filename.</param>
        internal static void WaitCloseProgram(string filename)
        {
            string procname = Path.GetFileNameWithoutExtension(filename);
            while (Process.GetProcessesByName(procname).Length != 0)
            {
                Process[] applic1 = Process.GetProcessesByName(procname);
                for (int i = 0; i < applic1.Length; i++)
                {
                    CloseWindow(applic1[i].MainWindowHandle);
                }
                Thread.Sleep(200);
            }
        }
        /// <summary>
        /// Existses the program.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns></returns>
        internal static bool ExistsProgram(string filename)
        {
            string procname = Path.GetFileNameWithoutExtension(filename);
            if (Process.GetProcessesByName(procname).Length != 0)
                return true;
            return false;
        }
        private static uint WM_CLOSE = 0x0010;
        /// <summary>
        /// Closes the window.
        /// </summary>
        /// <param name="hWindow">The window.</param>
        public static void CloseWindow(IntPtr hWindow)
        {
            SendMessage(hWindow, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }
        /// <summary>
        /// Gets the scaling factor.
        /// </summary>
        /// <returns></returns>
        public static float getScalingFactor()
        {
            Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            IntPtr desktop = g.GetHdc();
            int LogicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.VERTRES);
            int PhysicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.DESKTOPVERTRES);
            float ScreenScalingFactor = (float)PhysicalScreenHeight / (float)LogicalScreenHeight;
            return ScreenScalingFactor; // 1.25 = 125%
        }

        private static byte[] s_additionalEntropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

        /// <summary>
        /// Draws the circle.
        /// </summary>
        /// <param name="g">The g.</param>
        /// <param name="pen">The pen.</param>
        /// <param name="centerX">The center x.</param>
        /// <param name="centerY">The center y.</param>
        /// <param name="radius">The radius.</param>
        public static void DrawCircle(this Graphics g, System.Drawing.Pen pen,
                                      float centerX, float centerY, float radius)
        {
            g.DrawEllipse(pen, centerX - radius, centerY - radius,
                          radius + radius, radius + radius);
        }
        /// <summary>
        /// Fills the circle.
        /// </summary>
        /// <param name="g">The g.</param>
        /// <param name="brush">The brush.</param>
        /// <param name="centerX">The center x.</param>
        /// <param name="centerY">The center y.</param>
        /// <param name="radius">The radius.</param>
        public static void FillCircle(this Graphics g, System.Drawing.Brush brush,
                                      float centerX, float centerY, float radius)
        {
            g.FillEllipse(brush, centerX - radius, centerY - radius,
                          radius + radius, radius + radius);
        }
        /// <summary>
        /// Centers the specified r.
        /// </summary>
        /// <param name="r">The r.</param>
        /// <returns></returns>
        public static System.Drawing.Point Center(this System.Drawing.Rectangle r)
        {
            try
            {
                return new System.Drawing.Point(r.X + r.Width / 2,
                    r.Y + r.Height / 2);
            }
            catch { }
            return System.Drawing.Point.Empty;
        }
        /// <summary>
        /// Gets the DPI.
        /// </summary>
        /// <param name="dpiX">The DPI x.</param>
        /// <param name="dpiY">The DPI y.</param>
        public static void GetDpi(out uint dpiX, out uint dpiY)
        {
            Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            IntPtr desktop = g.GetHdc();
            dpiX = (uint)GetDeviceCaps(desktop, (int)DeviceCap.LOGPIXELSX) ;
            dpiY = (uint)GetDeviceCaps(desktop, (int)DeviceCap.LOGPIXELSY);
        }
        /// <summary>
        /// _Shilds the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static string _shild(string value)
        {
            string[,] symbols =
            {
                { "_3C_","<"},
                { "_3E_",">"},
                { "_3F_","?"},
                { "_3D_","="},
                { "_26_","&"}
            };
            for (int i = 0; i < symbols.Length / 2; i++)
                if (value.Contains(symbols[i, 0]))
                {
                    value = value.Replace(symbols[i, 0], symbols[i, 1]);
                }
                else if (value.Contains(symbols[i, 1]))
                {
                    value = value.Replace(symbols[i, 1], symbols[i, 0]);
                }
            return value;
        }
        /// <summary>
        /// Gets the child of specified type and name
        /// </summary>
        /// <typeparam name="T">Type of child node</typeparam>
        /// <param name="parent">Parent</param>
        /// <param name="childName">Name of the child class</param>
        /// <returns>Found child</returns>
        public static T FindChild<T>(DependencyObject parent, string childName = null)
           where T : DependencyObject
        {
            // Confirm parent and childName are valid. 
            if (parent == null) return null;

            T foundChild = null;
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                T childType = child as T;
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }
        /// <summary>
        /// Automatics the resize cells.
        /// </summary>
        /// <param name="datagrid">The datagrid.</param>
        public static void AutoResizeCells(this System.Windows.Forms.DataGridView datagrid)
        {
            try
            {
                Application.DoEvents();
                for (int i = 0;
                    i <= datagrid.Columns.Count - 1;
                    i++)
                {
                    datagrid.Columns[i].AutoSizeMode =
                        DataGridViewAutoSizeColumnMode.AllCells;
                }
                Application.DoEvents();
                for (int i = 0;
                    i <= datagrid.Columns.Count - 1;
                    i++)
                {
                    int columnwidth = datagrid.Columns[i].Width;
                    datagrid.Columns[i].AutoSizeMode =
                                DataGridViewAutoSizeColumnMode.None;
                    datagrid.Columns[i].Width = columnwidth;
                }
            }
            catch { }
        }
        /// <summary>
        /// A string extension method that copies.
        /// </summary>
        /// <param name="str">The @this to act on.</param>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        /// <param name="comparisonType">Type of the comparison.</param>
        /// <returns>A string.</returns>
        public static string Replace(this string str, string oldValue, string newValue, StringComparison comparisonType)
        {
            if (str == null)
            {
                throw new ArgumentNullException(nameof(str));
            }

            if (str.Length == 0)
            {
                return str;
            }

            if (oldValue == null)
            {
                throw new ArgumentNullException(nameof(oldValue));
            }

            if (oldValue.Length == 0)
            {
                throw new ArgumentException("String cannot be of zero length.");
            }

            var resultStringBuilder = new StringBuilder(str.Length);

            bool isReplacementNullOrEmpty = string.IsNullOrEmpty(newValue);

            const int valueNotFound = -1;
            int foundAt;
            int startSearchFromIndex = 0;
            while ((foundAt = str.IndexOf(oldValue, startSearchFromIndex, comparisonType)) != valueNotFound)
            {

                int charsUntilReplacment = foundAt - startSearchFromIndex;
                bool isNothingToAppend = charsUntilReplacment == 0;
                if (!isNothingToAppend)
                {
                    resultStringBuilder.Append(str, startSearchFromIndex, charsUntilReplacment);
                }

                if (!isReplacementNullOrEmpty)
                {
                    resultStringBuilder.Append(newValue);
                }

                startSearchFromIndex = foundAt + oldValue.Length;
                if (startSearchFromIndex == str.Length)
                {
                    // It's at the end of the string, so just quip.
                    return resultStringBuilder.ToString();
                }
            }

            int charactersUntilStringsEnd = str.Length - startSearchFromIndex;
            resultStringBuilder.Append(str, startSearchFromIndex, charactersUntilStringsEnd);

            return resultStringBuilder.ToString();
        }
        /// <summary>
        /// Adjust position into screen bound if location is part of screen bound
        /// </summary>
        /// <param name="topLeft">top left point</param>
        /// <param name="width">form width</param>
        /// <param name="height">form height</param>
        /// <param name="offset">mouse offset (cursor width)</param>
        /// <param name="margin">screen margin</param>
        /// <returns>Return Point object</returns>
        public static System.Drawing.Point AdjustScreenPosition(System.Drawing.Point topLeft, int width, int height, int offset = 0, int margin = 0)
        {
            // Get a System.Drawing.Rectangle representing the working area of //
            // the desktop.                                                    //
            Screen currentScreen = Screen.FromPoint(topLeft);
            System.Drawing.Rectangle desktop = currentScreen.WorkingArea;

            // Adjust mouse offset //
            topLeft.Offset(offset, offset);

            // Calculate the height of the Popup including margin //
            int totalHeight = topLeft.Y + height + margin;

            // If the popup won't fit on this screen, move it up //
            if (totalHeight > desktop.Bottom)
            {
                // Decrease the popup's Y coordinate by the number of pixels //
                // that causes it to be in bounds.                           //
                topLeft.Y -= (totalHeight - desktop.Bottom);

                // If this pushed the box off the top of the desktop, set it //
                // back down to the top.                                     //
                if (topLeft.Y < desktop.Top)
                {
                    topLeft.Y = desktop.Top + margin;
                }
            }

            // Calculate the width of the popup //
            int totalWidth = topLeft.X + width + margin;

            // If the popup won't fit on this screen, move it left //
            if (totalWidth > desktop.Right)
            {
                // Decrease the popup's X coordinate by the number of pixels //
                // that causes it to be in bounds.   
                topLeft.X -= width + (2 * offset + margin);

                if (topLeft.X < desktop.Left)
                {
                    topLeft.X = desktop.Left + margin;
                }
            }

            if (topLeft.X < 0)
                topLeft.X = 0;
            if (topLeft.Y < 0)
                topLeft.Y = 0;
            return topLeft;
        }
        /// <summary>
        /// To the hexadecimal.
        /// </summary>
        /// <param name="ticks">The ticks.</param>
        /// <returns></returns>
        internal static string ToHex(long ticks)
        {
            return ticks.ToString("X");
        }
        /// <summary>
        /// To the bitmap image.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        internal static BitmapImage ToBitmapImage(object data)
        {
            if (data == null) return null;
            return ToBitmapImage(string.Format("{0}", data));
        }
        /// <summary>
        /// To the color.
        /// </summary>
        /// <param name="color">The color.</param>
        /// <returns></returns>
        public static System.Windows.Media.Color ToColor(this System.Drawing.Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A,
                color.R, color.G, color.B);
        }
        /// <summary>
        /// To the color.
        /// </summary>
        /// <param name="c">The c.</param>
        /// <returns></returns>
        public static System.Drawing.Color ToColor(this System.Windows.Media.Color c)
        {
            return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        /// <summary>
        /// To the argb.
        /// </summary>
        /// <param name="color">The color.</param>
        /// <returns></returns>
        public static int ToArgb(this System.Windows.Media.Color color)
        {
            return (color.A << 24) | (color.R << 16) | (color.G << 8) | (color.B);
        }
        /// <summary>
        /// From the argb.
        /// </summary>
        /// <param name="iCol">The i col.</param>
        /// <returns></returns>
        public static System.Windows.Media.Color FromArgb(int iCol)
        {
            return System.Windows.Media.Color.FromArgb((byte)(iCol >> 24), (byte)(iCol >> 16), (byte)(iCol >> 8), (byte)iCol);
        }
        /// <summary>
        /// Toes the bitmap image.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        internal static BitmapImage ToBitmapImageFromResource(object data)
        {
            try
            {
                if (data == null) return null;
                var path = data.ToString();
                var namespa = !path.StartsWith("pack://application:,,,") ? "pack://application:,,," + path : path;

                System.Uri uri = new System.Uri(namespa);
                BitmapImage result = new BitmapImage(uri);
                return result;

            }
            catch { return null; }
        }
        /// <summary>
        /// To the bitmap image.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        internal static BitmapImage ToBitmapImage(string data)
        {
            try
            {
                if (data == null) return null;
                if (data.StartsWith("data:"))
                {
                    byte[] binaryData = Convert.FromBase64String(data.Substring("data:".Length));
                    BitmapImage tempresult = new BitmapImage();
                    using (var mStream = new System.IO.MemoryStream(binaryData))
                    {
                        mStream.Position = 0;
                        tempresult.BeginInit();
                        tempresult.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        tempresult.CacheOption = BitmapCacheOption.OnLoad;
                        tempresult.UriSource = null;
                        tempresult.StreamSource = mStream;
                        tempresult.EndInit();
                    }
                    tempresult.Freeze();
                    return tempresult;
                }

                var temppathdesigner = Path.Combine(MainHelpers.Paths.PathDesigner, data);
                if (!File.Exists(temppathdesigner))
                {
                    temppathdesigner = Path.Combine(App.MainModel.Project.ProjectFile.DirectoryName, "Images", data);
                }
                if (!File.Exists(temppathdesigner)) return null;

                var bytes = File.ReadAllBytes(temppathdesigner);
                BitmapImage result = new BitmapImage();
                using (var mStream = new System.IO.MemoryStream(bytes))
                {
                    mStream.Position = 0;
                    result.BeginInit();
                    result.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    result.CacheOption = BitmapCacheOption.OnLoad;
                    result.UriSource = null;
                    result.StreamSource = mStream;
                    result.EndInit();
                }
                result.Freeze();
                return result;
            }
            catch { return null; }
        }
        /// <summary>
        /// Gets the name without extension.
        /// </summary>
        /// <param name="DiagramName">Name of the diagram.</param>
        /// <returns></returns>
        internal static string GetNameWithoutExtension(this string diagramName)
        {
            try
            {
                return GetNameWithoutExtension(diagramName, "." + Models.Globals.Variables.DiagramExtension);
            }
            catch { return diagramName; }
        }
        /// <summary>
        /// Gets the name without extension.
        /// </summary>
        /// <param name="DiagramName">Name of the diagram.</param>
        /// <param name="ext">The extension to strip.</param>
        /// <returns></returns>
        internal static string GetNameWithoutExtension(string diagramName, string ext)
        {
            ext = ext.ToLower();
            diagramName = Path.GetFileName(diagramName);
            string OnlyName = (diagramName ?? "").ToLower();
            if (string.IsNullOrEmpty(OnlyName))
                return diagramName;
            string extens = Path.GetExtension(OnlyName);
            if (extens == ext)
                return Path.GetFileNameWithoutExtension(diagramName);
            return diagramName;
        }
        /// <summary>
        /// Checks the and copy file.
        /// </summary>
        /// <param name="sourceFile">The source file.</param>
        /// <param name="targetFile">The target file.</param>
        internal static void CheckAndCopyFile(string sourceFile, string targetFile)
        {
            try
            {
                var temphash1 = CalculateHash(sourceFile);
                var temphash2 = CalculateHash(targetFile);
                if (temphash1 == temphash2) return;
                File.Delete(targetFile);
                File.Copy(sourceFile, targetFile, true);
            }
            catch { }
        }
        /// <summary>
        /// To the GUID.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <returns></returns>
        internal static string ToGUID(string str)
        {
            try
            {
                {
                    Guid guid;
                    if (Guid.TryParse(str, out guid))
                    {
                        return guid.ToString();
                    }
                }
                // Если прилетела полностью строка "BLOKAREND=0x502EA42A7E3149DEA81654B892FE8982"
                if (str.Length < "502EA42A7E3149DEA81654B892FE8982".Length) return str;
                string close = str.Substring(str.Length - "502EA42A7E3149DEA81654B892FE8982".Length);
                {
                    Guid guid;
                    if (Guid.TryParse(close, out guid))
                    {
                        return guid.ToString();
                    }
                }
                if (str.Length < "502EA42A-7E31-49DE-A816-54B892FE8982".Length) return str;
                string close2 = str.Substring(str.Length - "502EA42A-7E31-49DE-A816-54B892FE8982".Length);
                {
                    Guid guid;
                    if (Guid.TryParse(close2, out guid))
                    {
                        return guid.ToString();
                    }
                }
            }
            catch { }
            return str;
        }
        /// <summary>
        /// Equalses the x.
        /// </summary>
        /// <param name="p1">The p1.</param>
        /// <param name="p2">The p2.</param>
        /// <returns></returns>
        public static bool EqualsX(this System.Windows.Point p1, System.Windows.Point p2)
        {
            return Math.Abs(p1.X - p2.X) <= 5;
        }
        /// <summary>
        /// Equalses the y.
        /// </summary>
        /// <param name="p1">The p1.</param>
        /// <param name="p2">The p2.</param>
        /// <returns></returns>
        public static bool EqualsY(this System.Windows.Point p1, System.Windows.Point p2)
        {
            return Math.Abs(p1.Y - p2.Y) <= 5;
        }
        /// <summary>
        /// Equalses the xy.
        /// </summary>
        /// <param name="p1">The p1.</param>
        /// <param name="p2">The p2.</param>
        /// <returns></returns>
        public static bool EqualsXY(this System.Windows.Point p1, System.Windows.Point p2)
        {
            return Math.Abs(p1.X - p2.X) <= 5 && Math.Abs(p1.Y - p2.Y) <= 5;
        }
        /// <summary>
        /// Equalses the x.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="p2">The p2.</param>
        /// <returns></returns>
        public static bool EqualsX(this List<System.Windows.Point> list, System.Windows.Point p2)
        {
            if (list.Count == 0) return false;
            foreach (var p1 in list)
            {
                if (Math.Abs(p1.X - p2.X) > 5)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Equalses the x.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="p2">The p2.</param>
        /// <returns></returns>
        public static bool EqualsX(this Dictionary<System.Windows.Point, int> list, System.Windows.Point p2)
        {
            if (list.Count == 0) return false;
            foreach (var p1 in list)
            {
                if (Math.Abs(p1.Key.X - p2.X) > 5)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Checks the dot net installed.
        /// </summary>
        /// <returns></returns>
        internal static bool CheckDotNetInstalled()
        {
            try
            {
                if (!Infrastructure.Settings.Instance.IsCheckDotNetInstalled) return true;
                System.Diagnostics.Process proc;
                proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = "dotnet";
                proc.StartInfo.Arguments = "--list-runtimes";
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                string output = proc.StandardOutput.ReadToEnd();
                string error = proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                if (output.Contains("8.0."))
                {
                    Infrastructure.Settings.Instance.IsCheckDotNetInstalled = false;
                    Infrastructure.Settings.Instance.Save();
                    return true;
                }
                else
                {
                    App.cLog.Log($"CheckDotNetInstalled. Output: {output} Error: {error}");
                }
                return false;
            }
            catch { return false; }
        }
        public static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            //Now Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*",
                SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));
            }

            //Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*",
                SearchOption.AllDirectories))
            {
                File.Copy(newPath, newPath.Replace(sourcePath, targetPath), true);
            }
        }
        /// <summary>
        /// Deserializes the designer item.
        /// </summary>
        /// <param name="itemXML">The item XML.</param>
        /// <param name="id">The id.</param>
        /// <param name="OffsetX">The offset x.</param>
        /// <param name="OffsetY">The offset y.</param>
        /// <param name="isFastLoad">if set to <c>true</c> [is fast load].</param>
        /// <returns></returns>
        public static DesignerItem DeserializeDesignerItem(XElement itemXML, Guid id, double OffsetX, double OffsetY, bool isFastLoad)
        {
            DesignerItem? item = null;
            try
            {
                Functionality.StorageSelector[]? storageselectors = null;
                object? content = null;
                string templocation = itemXML.Element("Content").Value;
                templocation = RemoveAllStyles(templocation);
                content = System.Windows.Markup.XamlReader.Load(XmlReader.Create(new StringReader(templocation)));
                if (itemXML.Element("StorageSelectors") != null)
                {
                    try
                    {
                        string s = itemXML.Element("StorageSelectors").Value;
                        storageselectors = Functionality.StorageSelectorsCollection.Deserialize(s);
                    }
                    catch { }
                }
                item = new DesignerItem(id, content, isFastLoad);
                item.IsEnabled = bool.Parse((itemXML.Element("IsEnabled") != null) ? itemXML.Element("IsEnabled").Value : "True");
                item.IsPSVerified = bool.Parse((itemXML.Element("IsPSVerified") != null) ? itemXML.Element("IsPSVerified").Value : "True");
                item.Width = double.Parse(itemXML.Element("Width").Value, CultureInfo.InvariantCulture);
                item.Height = double.Parse(itemXML.Element("Height").Value, CultureInfo.InvariantCulture);
                item.ParentID = new Guid(itemXML.Element("ParentID").Value);
                item.Description = itemXML.Element("Description")?.Value ?? "";
                item.IsGroup = bool.Parse(itemXML.Element("IsGroup").Value);
                item.SaveStorageSelector(storageselectors);
                Canvas.SetLeft(item, double.Parse(itemXML.Element("Left").Value, CultureInfo.InvariantCulture) + OffsetX);
                Canvas.SetTop(item, double.Parse(itemXML.Element("Top").Value, CultureInfo.InvariantCulture) + OffsetY);
                System.Windows.Controls.Panel.SetZIndex(item, int.Parse(itemXML.Element("zIndex").Value));
            }
            catch (Exception)
            {
                return null;
            }
            return item;
        }
        private static string RemoveAllStyles(string xmlDocument)
        {
            try
            {
                var document = XElement.Parse(xmlDocument);
                var elements = document.Attributes().ToArray();
                foreach (var attr in elements)
                {
                    // Selectively remove an element where attribute has a specific value, case sensitive by default
                    if (attr != null)
                    {
                        if (attr.Name != null && attr.Name.LocalName.Contains("PathStyle"))
                            attr.Remove();
                    }
                }
                return document.ToString();
            }
            catch { return xmlDocument; }
        }

        internal static double GetDist(double ax, double ay, double bx, double by, double x, double y)
        {
            if ((ax - bx) * (x - bx) + (ay - by) * (y - by) <= 0)
                return Math.Sqrt((x - bx) * (x - bx) + (y - by) * (y - by));
            else if ((bx - ax) * (x - ax) + (by - ay) * (y - ay) <= 0)
                return Math.Sqrt((x - ax) * (x - ax) + (y - ay) * (y - ay));
            else
                return Math.Abs((by - ay) * x - (bx - ax) * y + bx * ay - by * ax) /
                 Math.Sqrt((ay - by) * (ay - by) + (ax - bx) * (ax - bx));
        }
        /// <summary>
        /// Loads the image.
        /// </summary>
        /// <param name="fileItem">The file item.</param>
        /// <returns></returns>
        internal static BitmapImage LoadImage(AutoDesigner.FileItem fileItem)
        {
            try
            {
                return LoadImage(File.ReadAllBytes(fileItem.FullName));
            }
            catch { return null; }
        }
        /// <summary>
        /// Loads the image.
        /// </summary>
        /// <param name="imageData">The image data.</param>
        /// <returns></returns>
        internal static BitmapImage LoadImage(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0) return null;
            var image = new BitmapImage();
            using (var mem = new System.IO.MemoryStream(imageData))
            {
                mem.Position = 0;
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = null;
                image.StreamSource = mem;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }
        /// <summary>
        /// Gets the short name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        internal static string GetShortName(string name)
        {
            name = Path.GetFileNameWithoutExtension(name);
            name = MainHelpers.Transliteration.Get(name);
            StringBuilder str = new StringBuilder();
            foreach (var letter in name)
            {
                if (char.IsLetter(letter) || char.IsNumber(letter) || letter == '_')
                {
                    str.Append(letter);
                }
            }
            return str.ToString();
        }
        /// <summary>
        /// Limits the name of the file.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <param name="count">The count.</param>
        /// <returns></returns>
        public static string LimitFileName(this string str, int count)
        {
            try
            {
                if (string.IsNullOrEmpty(str)) return str;
                if (str.Length < count) return str;
                var temppath = Path.GetFileNameWithoutExtension(str);
                var tempext = Path.GetExtension(str);
                var tempcount = count - tempext.Length - 2;
                return temppath.Substring(0, tempcount/2) + ".." + temppath.Substring(temppath.Length - (tempcount / 2)) + tempext;
            }
            catch { return str; }
        }
        /// <summary>
        /// Creates the screenshot.
        /// </summary>
        /// <param name="FileImage">The file image.</param>
        internal static void CreateScreenshot(string fileImage)
        {
            try
            {
                int X = 0;
                int Y = 0;
                int screenWidth = SystemInformation.PrimaryMonitorSize.Width;
                int screenHeight = SystemInformation.PrimaryMonitorSize.Height;
                using (Bitmap captureBitmap = new Bitmap(screenWidth, screenHeight))
                {
                    using (Graphics captureGraphics = Graphics.FromImage(captureBitmap))
                    {
                        captureGraphics.CopyFromScreen(X, Y, 0, 0, captureBitmap.Size);
                    }
                    try
                    {
                        captureBitmap.Save(fileImage, ImageFormat.Png);
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Finds the certificate.
        /// </summary>
        /// <param name="certificateThumbprint">The certificate thumbprint.</param>
        /// <returns></returns>
        internal static X509Certificate2 FindCertificate(string certificateThumbprint)
        {
            if (string.IsNullOrEmpty(certificateThumbprint)) return null;
            X509Certificate2 cert = null;
            try
            {
                App.cLog.Log("Set thumbprint certificate: " + certificateThumbprint);
                cert = FindCertificate(StoreName.My, StoreLocation.CurrentUser, certificateThumbprint);
                if (cert == null) cert = FindCertificate(StoreName.Root, StoreLocation.CurrentUser, certificateThumbprint);
                if (cert == null) cert = FindCertificate(StoreName.My, StoreLocation.LocalMachine, certificateThumbprint);
                if (cert == null) cert = FindCertificate(StoreName.Root, StoreLocation.LocalMachine, certificateThumbprint);
                if (cert == null)
                    App.cLog.Log("Certificate not found!");
                else
                    App.cLog.Log("Certificate " + cert.Subject + " found.");
            }
            catch (Exception ex)
            {
                App.cLog.Log(ex);
            }
            return cert;
        }
        /// <summary>
        /// Finds the certificate.
        /// </summary>
        /// <param name="storeName">The store name.</param>
        /// <param name="storeLocation">The store location.</param>
        /// <param name="thumbprint">The thumbprint.</param>
        /// <returns></returns>
        private static X509Certificate2 FindCertificate(StoreName storeName, StoreLocation storeLocation, string thumbprint)
        {
            try
            {
                thumbprint = thumbprint.Replace(" ", "").Trim();
                using (X509Store store = new X509Store(storeName, storeLocation))
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        if (cert.GetCertHashString().Replace(" ", "").Trim().Equals(thumbprint, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return cert;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.cLog.Log(ex);
            }
            return null;
        }
        internal static double GetDistance(System.Windows.Point center, System.Windows.Point centerother)
        {
            return Math.Sqrt(Math.Pow((centerother.X - center.X), 2) + Math.Pow((centerother.Y - center.Y), 2));
        }
    }
}
