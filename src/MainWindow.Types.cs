/*
 * Declares plain data types for the main window: a particle record that pairs an ellipse with its
 * own velocity, a native-layout struct matching the Windows shell SHFILEINFO record, and a public
 * profile holding backdrop colors, temperature display values and particle settings for one
 * environment.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP
{
    public partial class MainWindow : Window
    {
        private sealed class ParticleDot
        {
            public Ellipse Shape;
            /// <summary>
            /// The velocity pair is kept beside its shape, so each dot carries its own motion.
            /// </summary>
            public double VX;
            public double VY;
        }

        /// <summary>
        /// Sequential layout with the Unicode charset makes the two ByValTStr fields marshal as
        /// fixed inline UTF-16 buffers of 260 and 80 characters, which matches the native struct
        /// size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public nint hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }
    }

    #region Environment Profile
    public sealed class EnvironmentProfile
    {
        public string Name = "";
        public Color BgTop, BgMid, BgBottom;
        public Color GlowColor;
        public Color EdgeGlowColor;
        // Temperature display
        public double Temperature;
        public string GlowPosition = "None";
        public string TemperatureIcon = "🌡️";
        public string TemperatureColor = "#C4B5FD";
        public int ParticleCount;
        public Color ParticleColor1, ParticleColor2, ParticleColor3;
        public double ParticleSpeedMin, ParticleSpeedMax;
        public bool IsFire;
        /// <summary>
        /// This starts as an empty array rather than null, so readers can check Length or iterate
        /// without a null test.
        /// </summary>
        public Brush[] CachedBrushes = Array.Empty<Brush>();
    }
    #endregion
}
