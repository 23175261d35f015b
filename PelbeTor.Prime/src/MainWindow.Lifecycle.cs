/*
 * Declares a sealed record that pairs a recovery label with its recovery entry and its
 * working-snapshot recovery candidate.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    private sealed record RecoveryChoice(string Label, RecoveryEntry Entry, RecoveryCandidate<PrimeWorkingSnapshot> Candidate);
}
