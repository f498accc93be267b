/*
 * Sets the Silent property of the COM browser object behind a WPF WebBrowser through reflection,
 * so its dialog boxes are hidden or shown.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ObreNia
{
  public static class WebBrowserExtensions
  {
    public static void SuppressScriptErrors(this System.Windows.Controls.WebBrowser webBrowser, bool hide)
    {
      System.Reflection.FieldInfo fieldInfo = typeof(System.Windows.Controls.WebBrowser).GetField("_axIWebBrowser2", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
      if (fieldInfo == null)
        return;
      object obj = fieldInfo.GetValue(webBrowser);
      // Both guards return without effect if the field is absent or still null.
      if (obj == null)
        return;
      // Late binding sets Silent, with true suppressing the dialogs.
      obj.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { hide });
    }
  }
}
