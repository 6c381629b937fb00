/*
 * Adds private nested helper types and one shared timing constant to the MainWindow partial class.
 */
using System;
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using AltaDor.Core.Models;
using AltaDor.Core.Security;
using AltaDor.Vpn.Engine;
using AltaDor.Vpn.Tun;

namespace AltaDor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fixed at sixty seconds; being static readonly, it is created once and shared by every
    /// MainWindow instance.
    /// </summary>
    private static readonly TimeSpan TrafficReportInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A sealed positional record, so two results with the same flag and message compare equal by
    /// value.
    /// </summary>
    private sealed record ProxyValidationResult(bool Success, string Message);

    /// <summary>
    /// No explicit values are given, so Disconnected is zero and is the default value of this enum.
    /// </summary>
    private enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Error
    }
}
