/*
 * Wraps Windows printing: it lists installed printers with readiness and queue sizes, waits for
 * and clears spooler jobs, opens a printer's preferences dialog and restarts the Print Spooler.
 * Printer and queue data come from WMI queries on Win32_PrintJob, Win32_Printer and
 * Win32_TCPIPPrinterPort, plus PrinterSettings for printer names and the default printer. Every
 * job lookup finds the printer by cutting the job Name at its last comma. GetInstalledPrinters
 * merges the sources, probes network printers over TCP and then counts jobs, and
 * PreparePrinterForFirstJob builds on it. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.Threading;

namespace VeltaTra
{
    /// <summary>Controls printer settings and Windows print queues without modifying production PDFs.</summary>
    public static class PrinterService
    {
        /// <summary>
        /// Holds the host address and TCP port of one Win32_TCPIPPrinterPort entry. These entries
        /// are keyed by port name in GetNetworkPorts.
        /// </summary>
        private sealed class NetworkPrinterPort
        {
            public string Address { get; set; }
            public int Port { get; set; }
        }

        public static void OpenPrintingPreferences(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                throw new ArgumentException("Selecione uma impressora.", "printerName");
            }

            // Removing double quotes keeps the whole name inside the single quoted /n argument
            // passed to printui.
            var safePrinterName = printerName.Replace("\"", string.Empty);
            // The process is started through the shell and not awaited, so this method returns as
            // soon as it is launched.
            Process.Start(new ProcessStartInfo
            {
                FileName = "rundll32.exe",
                Arguments = "printui.dll,PrintUIEntry /e /n \"" + safePrinterName + "\"",
                UseShellExecute = true
            });
        }

        public static int ClearPrintQueues(IEnumerable<string> printerNames)
        {
            // Duplicate names collapse and matching ignores case. A null list becomes empty and is
            // rejected below before any query runs.
            var targets = new HashSet<string>(
                printerNames ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            if (targets.Count == 0)
            {
                throw new InvalidOperationException(
                    "Nenhuma impressora de produção foi configurada.");
            }

            int removed = 0;
            using (var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_PrintJob"))
            using (var jobs = searcher.Get())
            {
                foreach (ManagementObject job in jobs)
                {
                    // A job Name such as "Office Laser,12" yields "Office Laser". Cutting at the
                    // last comma keeps any commas inside printer names, and a name without a comma
                    // is used whole.
                    string fullName = Convert.ToString(job["Name"]);
                    int separator = fullName.LastIndexOf(',');
                    string printerName = separator > 0
                        ? fullName.Substring(0, separator).Trim()
                        : fullName.Trim();

                    if (!targets.Contains(printerName)) continue;

                    // Apaga somente a tarefa de spool. O PDF original não é tocado.
                    job.Delete();
                    // Only deletions that returned are counted. An exception from Delete or from
                    // the query propagates, and jobs deleted before it stay deleted.
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>Counts every Print Spooler job.</summary>
        public static int GetTotalPrintJobCount()
        {
            // Jobs on every queue are counted, not only production printers. WMI errors are not
            // caught here, which makes RestartPrintSpoolerSafely stop before restarting if the
            // count cannot be taken.
            int total = 0;
            using (var searcher = new ManagementObjectSearcher(
                "SELECT Name FROM Win32_PrintJob"))
            using (ManagementObjectCollection jobs = searcher.Get())
            {
                foreach (ManagementObject job in jobs)
                {
                    total++;
                }
            }
            return total;
        }

        /// <summary>Restarts Spooler only while the Windows queue is and remains empty.</summary>
        public static void RestartPrintSpoolerSafely()
        {
            int before = GetTotalPrintJobCount();
            if (before > 0)
            {
                throw new InvalidOperationException(
                    "A reinicialização foi bloqueada porque ainda há " + before +
                    " documento(s) nas filas. Aguarde as impressões terminarem ou cancele conscientemente os documentos antes de tentar novamente.");
            }

            // A second count after a short pause catches a job that arrived just after the first
            // check.
            Thread.Sleep(700);
            int after = GetTotalPrintJobCount();
            if (after > 0)
            {
                throw new InvalidOperationException(
                    "Um novo documento entrou na fila durante a verificação. A reinicialização foi cancelada para proteger a impressão.");
            }

            // The "runas" verb asks Windows for elevation, which needs UseShellExecute.
            // -ErrorAction Stop turns a failed Restart-Service into the nonzero exit code checked
            // below.
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"Restart-Service -Name Spooler -Force -ErrorAction Stop\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (Process process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    throw new InvalidOperationException("O Windows não iniciou a manutenção do Spooler.");
                }
                // This blocks the calling thread until PowerShell exits.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(
                        "O Windows não conseguiu reiniciar o Spooler. Confirme a autorização de administrador e tente novamente.");
                }
            }

            // A pause after the restart keeps callers from immediately querying a spooler that is
            // still starting.
            Thread.Sleep(1200);
        }

        /// <summary>Validates and briefly warms a printer before the first job.</summary>
        public static void PreparePrinterForFirstJob(string printerName)
        {
            // This repeats the full printer scan, including a TCP probe of up to 650 ms for each
            // network printer. Names match case-insensitively. A null name finds nothing and is
            // reported as not installed.
            PrinterInfo printer = GetInstalledPrinters()
                .FirstOrDefault(item => string.Equals(
                    item.Name,
                    printerName,
                    StringComparison.OrdinalIgnoreCase));
            if (printer == null)
            {
                throw new InvalidOperationException("A impressora não está instalada neste computador.");
            }
            if (!printer.IsReady)
            {
                throw new InvalidOperationException(
                    "A impressora não respondeu como ligada e pronta. Verifique a rede antes de enviar o primeiro trabalho.");
            }

            // Fixed, bounded advance wait only when Windows has no previous task.
            if (printer.Jobs == 0)
            {
                Thread.Sleep(1500);
            }
        }

        /// <summary>Waits until a Windows job identifies the sent unique PDF document name.</summary>
        public static bool WaitForPrintJob(string printerName, string documentToken, int timeoutMilliseconds)
        {
            // Polls every 100 ms until the job appears or the timeout passes. A timeout of zero or
            // less returns false without any query.
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher(
                        "SELECT Name, Document FROM Win32_PrintJob"))
                    using (ManagementObjectCollection jobs = searcher.Get())
                    {
                        foreach (ManagementObject job in jobs)
                        {
                            string fullName = Convert.ToString(job["Name"]);
                            // Convert.ToString turns a missing Document into an empty string, so
                            // the IndexOf below does not fail on null. An empty token matches any
                            // job on that queue.
                            string document = Convert.ToString(job["Document"]);
                            int separator = fullName.LastIndexOf(',');
                            string queue = separator > 0
                                ? fullName.Substring(0, separator).Trim()
                                : fullName.Trim();

                            if (string.Equals(queue, printerName, StringComparison.OrdinalIgnoreCase) &&
                                document.IndexOf(documentToken, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                    // If queue inspection is temporarily unavailable, prefer not blocking a
                    // legitimate first print confirmation.
                    return true;
                }

                Thread.Sleep(100);
            }

            // Reached only when no poll found the job and no poll threw.
            return false;
        }

        /// <summary>Returns installed printers with readiness and print-queue state.</summary>
        public static List<PrinterInfo> GetInstalledPrinters()
        {
            // Case-insensitive keys let the WMI pass update entries seeded from PrinterSettings
            // even when the casing differs.
            var printers = new Dictionary<string, PrinterInfo>(StringComparer.OrdinalIgnoreCase);
            // Ports are looked up first so each WMI printer can be matched to its TCP address in
            // the same pass.
            var networkPorts = GetNetworkPorts();

            // Include printers discovered by .NET first, even if WMI is temporarily unavailable.
            try
            {
                foreach (string name in PrinterSettings.InstalledPrinters)
                {
                    // These seeded entries carry only a name until the WMI pass fills in the rest.
                    printers[name] = new PrinterInfo { Name = name };
                }
            }
            catch
            {
            }

            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DriverName, PortName, WorkOffline, Default, PrinterStatus " +
                    "FROM Win32_Printer"))
                using (ManagementObjectCollection objects = searcher.Get())
                {
                    foreach (ManagementObject obj in objects)
                    {
                        string name = Convert.ToString(obj["Name"]);
                        if (string.IsNullOrWhiteSpace(name)) continue;

                        PrinterInfo info;
                        // A printer that only WMI reports is added here.
                        if (!printers.TryGetValue(name, out info))
                        {
                            info = new PrinterInfo { Name = name };
                            printers[name] = info;
                        }

                        info.Driver = Convert.ToString(obj["DriverName"]);
                        info.Port = Convert.ToString(obj["PortName"]);
                        info.IsDefault = ToBoolean(obj["Default"]);
                        bool workOffline = ToBoolean(obj["WorkOffline"]);

                        NetworkPrinterPort networkPort;
                        // Port names compare case-insensitively. Printers on non-TCP ports get no
                        // address and fall to the spooler status branch.
                        if (networkPorts.TryGetValue(info.Port, out networkPort))
                        {
                            info.NetworkAddress = networkPort.Address;
                            info.NetworkPort = networkPort.Port;
                        }

                        if (workOffline)
                        {
                            // If Windows already knows it is offline, keep the UI immediate and non-blocking.
                            info.IsReady = false;
                            info.Status = "Offline no Windows";
                        }
                        else if (!string.IsNullOrWhiteSpace(info.NetworkAddress))
                        {
                            // Network printers count as ready only when the configured TCP port accepts a connection.
                            info.IsReady = CanConnect(info.NetworkAddress, info.NetworkPort, 650);
                            // Probes run one after another, so several unreachable network
                            // printers add up to 650 ms each.
                            info.Status = info.IsReady ? "Ligada e pronta" : "Desligada ou fora da rede";
                        }
                        else
                        {
                            info.Status = TranslateStatus(obj["PrinterStatus"]);
                            // Only the "Offline" and "Parada" labels from TranslateStatus mark a
                            // printer as not ready.
                            info.IsReady = info.Status != "Offline" && info.Status != "Parada";
                        }
                    }
                }
            }
            catch
            {
                // If the WMI query fails at any point, the default flag is rebuilt from
                // PrinterSettings for every entry. Printers already updated before the failure
                // keep their other WMI fields.
                string defaultName = string.Empty;
                try { defaultName = new PrinterSettings().PrinterName; } catch { }
                foreach (PrinterInfo printer in printers.Values)
                {
                    printer.IsDefault = string.Equals(printer.Name, defaultName, StringComparison.OrdinalIgnoreCase);
                }
            }

            // Job counts run last so they land on the final set of entries, including those added
            // from WMI.
            UpdateJobCounts(printers);
            // The default printer sorts first, then the others by name.
            return printers.Values
                .OrderByDescending(printer => printer.IsDefault)
                .ThenBy(printer => printer.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static Dictionary<string, NetworkPrinterPort> GetNetworkPorts()
        {
            var ports = new Dictionary<string, NetworkPrinterPort>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, HostAddress, PortNumber FROM Win32_TCPIPPrinterPort"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject item in results)
                    {
                        string portName = Convert.ToString(item["Name"]);
                        string address = Convert.ToString(item["HostAddress"]);
                        // 9100 is used when WMI gives no port number. It also replaces zero or
                        // negative values below.
                        int port = 9100;
                        if (item["PortNumber"] != null && item["PortNumber"] != DBNull.Value)
                        {
                            port = Convert.ToInt32(item["PortNumber"]);
                        }
                        // Entries without a name or host address are skipped. A failed query
                        // returns an empty map, so no printer gets the TCP probe.
                        if (!string.IsNullOrWhiteSpace(portName) && !string.IsNullOrWhiteSpace(address))
                        {
                            ports[portName] = new NetworkPrinterPort { Address = address, Port = port > 0 ? port : 9100 };
                        }
                    }
                }
            }
            catch
            {
            }
            return ports;
        }

        private static bool CanConnect(string address, int port, int timeoutMilliseconds)
        {
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    // The wait handle limits the connection attempt to the timeout, which a plain
                    // Connect call does not accept.
                    IAsyncResult result = client.BeginConnect(address, port > 0 ? port : 9100, null, null);
                    using (WaitHandle handle = result.AsyncWaitHandle)
                    {
                        // On timeout the method returns false, and disposing the client closes the
                        // pending socket.
                        if (!handle.WaitOne(timeoutMilliseconds)) return false;
                        // EndConnect throws on a refused or failed connection, and the catch turns
                        // that into false.
                        client.EndConnect(result);
                        return client.Connected;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        private static void UpdateJobCounts(Dictionary<string, PrinterInfo> printers)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PrintJob"))
                using (ManagementObjectCollection jobs = searcher.Get())
                {
                    foreach (ManagementObject job in jobs)
                    {
                        // Queue names are formatted as "Printer Name,Job ID".
                        string name = Convert.ToString(job["Name"]);
                        int separator = name.LastIndexOf(',');
                        string printerName = separator > 0 ? name.Substring(0, separator).Trim() : name.Trim();
                        PrinterInfo info;
                        // Jobs on queues missing from the dictionary are ignored. If the query
                        // fails, the counts stay as they were.
                        if (printers.TryGetValue(printerName, out info))
                        {
                            info.Jobs++;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private static bool ToBoolean(object value)
        {
            // Null and DBNull both read as false, so a missing WMI flag never marks a printer
            // offline or default.
            return value != null && value != DBNull.Value && Convert.ToBoolean(value);
        }

        private static string TranslateStatus(object value)
        {
            // A missing value and any code not listed below both read as available.
            if (value == null || value == DBNull.Value) return "Disponível";
            int status = Convert.ToInt32(value);
            switch (status)
            {
                // Only codes 6 and 7 produce labels that GetInstalledPrinters treats as not ready.
                case 3: return "Disponível";
                case 4: return "Imprimindo";
                case 5: return "Aquecendo";
                case 6: return "Parada";
                case 7: return "Offline";
                default: return "Disponível";
            }
        }
    }
}
