/*
 * Mirrors the Shell32 SHFOLDERCUSTOMSETTINGS layout for platform invoke. Field order and types
 * must match the native structure exactly.
 */
using System;
using System.Runtime.InteropServices;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    /// <summary>
    /// The Shell32 SHFOLDERCUSTOMSETTINGS structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct LPSHFOLDERCUSTOMSETTINGS
    {
        /// <summary>
        /// The native call expects the structure size in this field, typically taken from
        /// Marshal.SizeOf.
        /// </summary>
        public uint dwSize;
        public uint dwMask;
        public IntPtr pvid;
        public string pszWebViewTemplate;
        public uint cchWebViewTemplate;
        public string pszWebViewTemplateVersion;
        public string pszInfoTip;
        public uint cchInfoTip;
        public IntPtr pclsid;
        public uint dwFlags;
        public string pszIconFile;
        public uint cchIconFile;
        public int iIconIndex;
        public string pszLogo;
        public uint cchLogo;
    }
}
