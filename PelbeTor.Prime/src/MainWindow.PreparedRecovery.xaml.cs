/*
 * Gives the prepared recovery record explicit Batch, BatchPath, BatchSha256 and
 * BatchUnavailableReason properties over readonly fields seeded from its positional parameters. It
 * also adds a seven-value Deconstruct.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    private sealed partial record PreparedRecovery
    {
        // Backing fields of the properties below, taken from the positional parameters
        // (MainWindow.EventsAndRecords.cs).
        private readonly PrimeBatchDocument? buj = Batch;
        private readonly string buk = BatchPath;
        private readonly string bul = BatchSha256;
        private readonly string bum = BatchUnavailableReason;

        public PrimeBatchDocument? Batch
        {
            get => buj;
            // An init accessor lets object initializers and with-expressions replace the value the
            // field took from the positional parameter.
            init => buj = value;
        }

        public string BatchPath
        {
            get => buk;
            init => buk = value;
        }

        public string BatchSha256
        {
            get => bul;
            init => bul = value;
        }

        public string BatchUnavailableReason
        {
            get => bum;
            init => bum = value;
        }

        /// <summary>
        /// Out order is Session, Editor, SelectedPpm, then the four batch values. Positional
        /// deconstruction such as var (s, e, p, b, path, sha, reason) = prepared binds by this
        /// order, so reordering these parameters silently swaps values at call sites.
        /// </summary>
        public void Deconstruct(
            out PrimeSession Session,
            out Dictionary<string, string> Editor,
            out double? SelectedPpm,
            out PrimeBatchDocument? Batch,
            out string BatchPath,
            out string BatchSha256,
            out string BatchUnavailableReason)
        {
            Session = this.Session;
            Editor = this.Editor;
            SelectedPpm = this.SelectedPpm;
            // Batch is nullable and is passed through as is, so deconstructing callers must handle
            // null.
            Batch = this.Batch;
            BatchPath = this.BatchPath;
            BatchSha256 = this.BatchSha256;
            BatchUnavailableReason = this.BatchUnavailableReason;
        }
    }
}
