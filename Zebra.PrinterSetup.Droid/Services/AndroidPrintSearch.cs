/*
 * Finds label printers on Android over USB, network (TCP/UDP), Bluetooth and Bluetooth LE, and
 * builds connections to them. StartDiscoveringDevices runs a broad scan: it resets the shared
 * DeviceDiscoveryManager, registers one handler per connection type, and passes the four discovery
 * tasks to DiscoverConnectionTypes. TryDiscoveringDevice looks for one requested printer. Each
 * pass creates a DeviceDiscoveryHandler whose callbacks match results, report errors, and on
 * finishing call the method again with the same TaskCompletionSource until the deadline passes.
 * After the deadline, the Bluetooth and network cases query the address directly through the two
 * private Attempt methods, while BuildConnection turns a description string into a Connection for
 * each type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using JalmeTra.BigBang;
using Java.Net;
using ReactiveUI;
using Zebra.PrinterSetup.Droid.Helpers;
using Zebra.PrinterSetup.Extensions;
using Zebra.PrinterSetup.Services;
using Splat;
using Zebra.PrinterSetup.ViewModels;
using Zebra.PrinterSetup.Values;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;
using static JalmeTra.BigBang.StringExtensions;

namespace Zebra.PrinterSetup.Droid.Services
{
    public class AndroidPrintSearch : IDeviceDiscoverer, IEnableLogger
    {
        /// <summary>
        /// Activity passed to the USB and Bluetooth discoverers, to EnableBluetooth, and to the
        /// Bluetooth LE printer and connection constructors; it is set once in the constructor.
        /// </summary>
        readonly Activity _context;

        public int MaxTimeout { get; } = 15000;
        public int MaxWaitForMoreData { get; } = 30000;

        public AndroidPrintSearch(Activity context)
        {
            _context = context;
        }

        /// <summary>
        /// Broad scan of all four connection types. Each DiscoveryTask returns or awaits its
        /// handler's Complete task, so a group finishes only when that handler's completion source
        /// is set.
        /// </summary>
        public async Task StartDiscoveringDevices()
        {
            // Shared manager resolved from Splat's service locator; each connection type below
            // gets its own handler from it.
            var deviceDiscoveryManager = Locator.Current.GetService<DeviceDiscoveryManager>();
            // Runs before any AddDiscoveryDevice call below, so whatever it resets can only belong
            // to an earlier scan, not to the handlers of this one.
            deviceDiscoveryManager.ResetDiscoveryDevices();
            // Bluetooth is enabled before any group starts; the Bluetooth groups call
            // EnableBluetooth again before registering their handlers.
            await BluetoothHelpers.EnableBluetooth(_context).ConfigureAwait(false);

            // Starts from a single default Unit on the task pool scheduler and hands
            // DiscoverConnectionTypes the four groups plus this class's logger; this method
            // completes when that pipeline completes.
            await Observables.UnitDefault.SubscribeOn(RxApp.TaskpoolScheduler).DiscoverConnectionTypes(new DiscoveryTaskGroup[]
            {
                new DiscoveryTaskGroup
                {
                    ConnectionType = ConnectionType.USB,
                    DiscoveryTask = (cancelationToken) =>
                    {
                        // The handler is registered with the manager under USB before discovery
                        // starts, so every printer the USB discoverer reports lands in the
                        // manager's list for that type.
                        var handler = deviceDiscoveryManager.AddDiscoveryDevice(ConnectionType.USB);
                        UsbDiscoverer.FindPrinters(_context, handler);
                        return handler.Complete.Task;
                    }
                },
                new DiscoveryTaskGroup
                {
                    ConnectionType = ConnectionType.Network,
                    DiscoveryTask = (cancelationToken) =>
                    {
                        var handler = deviceDiscoveryManager.AddDiscoveryDevice(ConnectionType.Network);
                        // The network discoverer takes no Activity, unlike the USB and Bluetooth
                        // ones.
                        NetworkDiscoverer.FindPrinters(handler);
                        return handler.Complete.Task;
                    }
                },
                new DiscoveryTaskGroup
                {
                    ConnectionType = ConnectionType.Bluetooth,
                    DiscoveryTask = async (cancelationToken) =>
                    {
                        // Awaited so that Bluetooth enabling has finished before this group's
                        // handler is registered and discovery begins.
                        var bluetoothEnabled = await BluetoothHelpers.EnableBluetooth(_context);
                        var handler = deviceDiscoveryManager.AddDiscoveryDevice(ConnectionType.Bluetooth);
                        BluetoothDiscoverer.FindPrinters(_context, handler);
                        // Awaiting the handler keeps this async group running until the Bluetooth
                        // discoverer completes the handler.
                        var result = await handler.Complete.Task;
                    }
                },
                new DiscoveryTaskGroup
                {
                    ConnectionType = ConnectionType.BluetoothLE,
                    DiscoveryTask = async (cancelationToken) =>
                    {
                        // Same order as the Bluetooth group: enable Bluetooth, register the
                        // handler, start discovery, then wait for completion.
                        var bluetoothEnabled = await BluetoothHelpers.EnableBluetooth(_context);
                        var handler = deviceDiscoveryManager.AddDiscoveryDevice(ConnectionType.BluetoothLE);
                        BluetoothLeDiscoverer.FindPrinters(_context, handler);
                        var result = await handler.Complete.Task;
                    }
                }

            }, this.Log());
        }

        static readonly SemaphoreSlim _handlerResponseLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Convenience overload. It uses Durations.FullDiscoveryDuration when no timeout is given
        /// and stamps the start time now, so the deadline counts from this call; passing no
        /// completion source makes the full overload create a fresh one.
        /// </summary>
        public Task<DiscoveredPrinter> TryDiscoveringDevice(PrinterDiscoveryRequestPacket discoveryInfo,
            TimeSpan? timeout = null, bool waitForFinish = false, bool verifyUsb = false, bool isManualDiscovery = false)
        {
            return TryDiscoveringDevice(discoveryInfo, timeout ?? Durations.FullDiscoveryDuration, DateTime.UtcNow, waitForFinish, verifyUsb, null, isManualDiscovery);
        }
        /// <summary>
        /// Runs one discovery pass and returns the caller's task. startTime and tcs are passed
        /// unchanged into every retry, so the deadline startTime + timeout covers all passes
        /// together and every pass completes the same task. Example: timeout 30 s; a pass ends
        /// unmatched at 12 s and retries; the next ends at 31 s, so the fallbacks run instead. With
        /// waitForFinish false a match completes the task at once; with true it waits for the pass
        /// to finish.
        /// </summary>
        public Task<DiscoveredPrinter> TryDiscoveringDevice(PrinterDiscoveryRequestPacket discoveryInfo,
            TimeSpan timeout, DateTime startTime, bool waitForFinish = false, bool verifyUsb = false, TaskCompletionSource<DiscoveredPrinter> tcsIn = null, bool isManualDiscovery = false)
        {
            // A retry reuses the caller's completion source; only the first call creates one.
            // Because only TrySetResult is used, the first result set wins and later ones are
            // ignored.
            var tcs = tcsIn ?? new TaskCompletionSource<DiscoveredPrinter>();

            // These locals are captured by this pass's callbacks only; a retry starts with its own
            // copies, so found is false again and the USB candidate list is empty.
            bool found = false;
            bool hasException = false;
            DiscoveredPrinter dp = null;
            List<DiscoveredPrinter> potentialDps = new List<DiscoveredPrinter>();

            // Marks the start of this pass alone, used only in the log lines; startTime marks the
            // start of the whole search.
            var startOfAttempt = DateTime.UtcNow;

            // Manual discovery sets no timeout here, so the task completes only when discovery
            // finds the printer, reports an error, or exhausts its retries and fallbacks. Otherwise
            // a pass still running after timeout completes the shared tcs with null; a pass that
            // finishes disposes its timer, so its retry or fallback decides the result.
            var cts = isManualDiscovery ? null : new CancellationTokenSource(timeout);
            // If a match has already completed the task, this TrySetResult does nothing; likewise,
            // once the timeout has set null, a later match cannot replace it.
            cts?.Token.Register(() => { tcs.TrySetResult(null); });

            // Any exception while creating a handler or starting a discoverer is reported on the
            // message bus and completes the task with null in the catch below.
            try
            {
                switch (discoveryInfo.ConnectionType)
                {
                    case ConnectionType.BluetoothLE:
                        // Handler with three callbacks: found, finished and error. The found
                        // callback matches the requested address case-insensitively.
                        var deviceManagerBluetoothLE = new DeviceDiscoveryHandler((discoveredPrinter) =>
                        {
                            // The comparison with true treats a null printer or null address as no
                            // match, and does not throw.
                            if (discoveredPrinter?.Address?.Equals(discoveryInfo.Address, StringComparison.InvariantCultureIgnoreCase) == true)
                            {
                                this.Log().Debug($"FOUND - Android bluetooth LE {discoveryInfo.Address}, time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                found = true;
                                dp = discoveredPrinter;
                                // Without waitForFinish the first match completes the task here,
                                // and the finished callback later only logs "Printer already
                                // returned".
                                if (!waitForFinish)
                                    tcs.TrySetResult(dp);
                            }
                        },
                        async () =>
                        {
                            cts?.Dispose();
                            this.Log().Debug($"FINISHED - Android bluetooth LE [{(found ? "FOUND" : "NOT FOUND")}], time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                            this.Log().Debug($"time since start of attempt: {(DateTime.UtcNow - startOfAttempt).ToSecondsDisplay()}");

                            // After an error the error callback has already completed the task
                            // with null, so the finished callback skips both the retry and the
                            // fallbacks.
                            if (!hasException)
                            {
                                // A short pause before the outcome is decided; it also spaces out
                                // consecutive passes when a retry follows.
                                await Task.Delay(Durations.DiscoveryRetryBufferDuration).ConfigureAwait(false);
                                if (found)
                                {
                                    this.Log().Debug($"[{(waitForFinish ? "Returning printer" : "Printer already returned")}]");
                                    if (waitForFinish)
                                        tcs.TrySetResult(dp);
                                }
                                else if (DateTime.UtcNow < startTime.Add(timeout))
                                {
                                    this.Log().Debug($"RETRY - Android bluetooth LE, time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                    // The retry gets the same startTime and tcs, so the deadline
                                    // does not move. Awaiting it waits on the shared task itself,
                                    // so this callback stays suspended until the final result is
                                    // set.
                                    await TryDiscoveringDevice(discoveryInfo, timeout, startTime, waitForFinish, verifyUsb, tcs, isManualDiscovery).ConfigureAwait(false);
                                }
                                else
                                {
                                    // Past the deadline, the printer is queried directly at its
                                    // address. The name comes from FRIENDLY_NAME, or from
                                    // SYSTEM_NAME when that is missing.
                                    var p = await AttemptFindPrinterManually(discoveryInfo.ConnectionType, discoveryInfo.Address).ConfigureAwait(false);
                                    if (p != null)
                                    {
                                        found = true;
                                        this.Log().Debug($"Final time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                        tcs.TrySetResult(p);
                                    }
                                    else
                                    {
                                        // Last fallback: a printer that answers but returned no
                                        // packet gets an entry with an empty name; if it does not
                                        // answer, the result is null.
                                        var printer = await AttemptConfirmPrinterIsResponsive(discoveryInfo.ConnectionType, discoveryInfo.Address).ConfigureAwait(false);
                                        found = printer != null;
                                        this.Log().Debug($"Final time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                        tcs.TrySetResult(printer);
                                    }


                                }
                            }
                        },
                        (message) =>
                        {
                            // Errors are published as a GeneralException on the ReactiveUI message
                            // bus. hasException stops the finished callback from retrying, and the
                            // task completes with null.
                            ReactiveUI.MessageBus.Current.SendMessage(new GeneralException(new DiscoveryException(message), "TryDiscoveringDevice", nameof(AndroidPrintSearch)));
                            hasException = true;
                            tcs.TrySetResult(null);
                        });

                        // Starts Bluetooth LE discovery and returns right away to the return
                        // statement below; results arrive later through the handler callbacks.
                        BluetoothLeDiscoverer.FindPrinters(_context, deviceManagerBluetoothLE);
                        break;


                    case ConnectionType.Bluetooth:
                        // Same flow as the Bluetooth LE case, using the classic Bluetooth
                        // discoverer; only the log text and the discoverer differ.
                        var deviceManagerBluetooth = new DeviceDiscoveryHandler((discoveredPrinter) =>
                        {
                            if (discoveredPrinter?.Address?.Equals(discoveryInfo.Address, StringComparison.InvariantCultureIgnoreCase) == true)
                            {
                                this.Log().Debug($"FOUND - Android bluetooth {discoveryInfo.Address}, time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                found = true;
                                dp = discoveredPrinter;
                                if (!waitForFinish)
                                    tcs.TrySetResult(dp);
                            }
                        },
                        async () =>
                        {
                            cts?.Dispose();
                            this.Log().Debug($"FINISHED - Android bluetooth [{(found ? "FOUND" : "NOT FOUND")}], time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                            this.Log().Debug($"time since start of attempt: {(DateTime.UtcNow - startOfAttempt).ToSecondsDisplay()}");

                            if (!hasException)
                            {
                                await Task.Delay(Durations.DiscoveryRetryBufferDuration).ConfigureAwait(false);
                                if (found)
                                {
                                    this.Log().Debug($"[{(waitForFinish ? "Returning printer" : "Printer already returned")}]");
                                    if (waitForFinish)
                                        tcs.TrySetResult(dp);
                                }
                                else if (DateTime.UtcNow < startTime.Add(timeout))
                                {
                                    this.Log().Debug($"RETRY - Android bluetooth, time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                    await TryDiscoveringDevice(discoveryInfo, timeout, startTime, waitForFinish, verifyUsb, tcs, isManualDiscovery).ConfigureAwait(false);
                                }
                                else
                                {
                                    var p = await AttemptFindPrinterManually(discoveryInfo.ConnectionType, discoveryInfo.Address).ConfigureAwait(false);
                                    if (p != null)
                                    {
                                        found = true;
                                        this.Log().Debug($"Final time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                        tcs.TrySetResult(p);
                                    }
                                    else
                                    {
                                        var printer = await AttemptConfirmPrinterIsResponsive(discoveryInfo.ConnectionType, discoveryInfo.Address).ConfigureAwait(false);
                                        found = printer != null;
                                        this.Log().Debug($"Final time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                        tcs.TrySetResult(printer);
                                    }
                                }
                            }
                        },
                        (message) =>
                        {
                            ReactiveUI.MessageBus.Current.SendMessage(new GeneralException(new DiscoveryException(message), "TryDiscoveringDevice", nameof(AndroidPrintSearch)));
                            hasException = true;
                            tcs.TrySetResult(null);
                        });

                        // Starts classic Bluetooth discovery; the method then returns the shared
                        // task, which the callbacks complete later.
                        BluetoothDiscoverer.FindPrinters(_context, deviceManagerBluetooth);
                        break;


                    case ConnectionType.TCP:
                    case ConnectionType.UDP:
                        // When a DNS name is given, it is resolved through Java's InetAddress, and
                        // the request's Address is replaced with the resulting IP text. The later
                        // matches and fallbacks then compare and query that IP.
                        if (discoveryInfo.DnsName.IsNotNullOrEmpty())
                        {
                            InetAddress addr = null;

                            try
                            {
                                // Resolution failures are swallowed, leaving addr null and the
                                // request's original Address in place.
                                addr = InetAddress.GetByName(discoveryInfo.DnsName);
                            }
                            catch { }

                            var ipAddress = addr?.HostAddress;

                            // Only a non-empty result overwrites the address; for example, a name
                            // that fails to resolve keeps whatever Address the request already
                            // had.
                            if (ipAddress.IsNotNullOrEmpty())
                                discoveryInfo.Address = ipAddress;
                        }

                        // With neither an address nor a serial number nothing could match, so a
                        // completed null task is returned and no discovery is started.
                        if (discoveryInfo.Address.IsNullOrEmpty())
                        {
                            if (discoveryInfo.SerialNumber.IsNullOrEmpty())
                            {
                                return Task.FromResult<DiscoveredPrinter>(null);
                            }
                        }

                        // A printer matches by address, or by the SERIAL_NUMBER entry in its
                        // discovery data. The serial check requires a non-empty requested serial,
                        // so two missing serials never match. Example: a request with an empty
                        // Address and serial "S1" matches a printer whose data maps SERIAL_NUMBER
                        // to "S1", whatever its address.
                        var deviceManagerNetwork = new DeviceDiscoveryHandler((discoveredPrinter) =>
                        {
                            if (discoveredPrinter?.Address?.Equals(discoveryInfo.Address, StringComparison.InvariantCultureIgnoreCase) == true
                            || (discoveryInfo.SerialNumber.IsNotNullOrEmpty() && discoveryInfo.SerialNumber == discoveredPrinter?.DiscoveryDataMap?.TryGetValueAsString("SERIAL_NUMBER")))
                            {
                                this.Log().Debug($"FOUND - Android network {discoveryInfo.Address}, time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                found = true;
                                dp = discoveredPrinter;
                                if (!waitForFinish)
                                    tcs.TrySetResult(dp);
                            }
                        },
                        async () =>
                        {
                            cts?.Dispose();
                            this.Log().Debug($"FINISHED - Android network [{(found ? "FOUND" : "NOT FOUND")}]");
                            this.Log().Debug($"Time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                            this.Log().Debug($"time since start of attempt: {(DateTime.UtcNow - startOfAttempt).ToSecondsDisplay()}");

                            if (!hasException)
                            {
                                await Task.Delay(Durations.DiscoveryRetryBufferDuration).ConfigureAwait(false);
                                if (found)
                                {
                                    // dp is set together with found in the found callback, so
                                    // reading its Address here follows a match.
                                    this.Log().Debug($"{(waitForFinish ? $"Result: {dp.Address}" : "Result previously returned.")}");
                                    if (waitForFinish)
                                        tcs.TrySetResult(dp);
                                }
                                else if (DateTime.UtcNow < startTime.Add(timeout))
                                {
                                    this.Log().Debug($"RETRY - Android network, time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                    await TryDiscoveringDevice(discoveryInfo, timeout, startTime, waitForFinish, verifyUsb, tcs, isManualDiscovery).ConfigureAwait(false);
                                }
                                else
                                {
                                    // For TCP and UDP, AttemptFindPrinterManually builds a
                                    // DiscoveredPrinterNetwork from the whole returned packet.
                                    var p = await AttemptFindPrinterManually(discoveryInfo.ConnectionType, discoveryInfo.Address).ConfigureAwait(false);
                                    if (p != null)
                                    {
                                        found = true;
                                        this.Log().Debug($"Final time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                        tcs.TrySetResult(p);
                                    }
                                    else
                                    {
                                        var printer = await AttemptConfirmPrinterIsResponsive(discoveryInfo.ConnectionType, discoveryInfo.Address).ConfigureAwait(false);
                                        found = printer != null;
                                        this.Log().Debug($"Final time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                        tcs.TrySetResult(printer);
                                    }
                                }
                            }
                        },
                        (message) =>
                        {
                            ReactiveUI.MessageBus.Current.SendMessage(new GeneralException(new DiscoveryException(message), "TryDiscoveringDevice", nameof(AndroidPrintSearch)));
                            hasException = true;
                            tcs.TrySetResult(null);
                        });

                        // Starts network discovery with the network handler; it takes no Activity.
                        NetworkDiscoverer.FindPrinters(deviceManagerNetwork);
                        break;


                    case ConnectionType.USB:
                        // USB handler: every reported printer is kept as a candidate before the
                        // match test, so candidates can be re-checked by serial number once the
                        // pass ends.
                        var deviceManagerUsb = new DeviceDiscoveryHandler((discoveredPrinter) =>
                        {
                            // Collect all found printers
                            potentialDps.Add(discoveredPrinter);

                            // If not verifying USB, first printer found is the one
                            if (verifyUsb == false || discoveredPrinter?.Address?.Equals(discoveryInfo.Address, StringComparison.InvariantCultureIgnoreCase) == true)
                            {
                                dp = discoveredPrinter;
                                found = true;
                                if (!waitForFinish)
                                    tcs.TrySetResult(dp);
                            }
                        },
                        async () =>
                        {
                            cts?.Dispose();
                            this.Log().Debug($"FINISHED - Android usb [{(found ? "FOUND" : "NOT FOUND")}]");
                            this.Log().Debug($"Time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                            this.Log().Debug($"time since start of attempt: {(DateTime.UtcNow - startOfAttempt).ToSecondsDisplay()}");

                            if (!hasException)
                            {
                                // Unlike the other cases, the USB outcome is checked before any
                                // delay; the buffer delay comes after serial verification.
                                if (found)
                                {
                                    this.Log().Debug($"{(waitForFinish ? $"Result: {dp.Address}" : "Result previously returned.")}");
                                    if (waitForFinish)
                                        tcs.TrySetResult(dp);
                                }
                                else if (verifyUsb)
                                {
                                    // None were found that matched address, but maybe an incorrect address was returned. Verify potential printers
                                    foreach (var potentialDp in potentialDps)
                                    {
                                        // Each candidate is queried over USB for its own discovery
                                        // packet. It is accepted only when its SERIAL_NUMBER
                                        // equals the request's non-empty serial number.
                                        var potentialDpPacket = await DiscoveryUtility.GetPacketForAddress(ConnectionType.USB, potentialDp.Address, this.Log()).ConfigureAwait(false);
                                        if (potentialDpPacket != null && potentialDpPacket.Any())
                                        {
                                            var serialNumber = potentialDpPacket?.TryGetValueAsString("SERIAL_NUMBER");

                                            if (discoveryInfo.SerialNumber.IsNotNullOrEmpty() && discoveryInfo.SerialNumber == serialNumber)
                                            {
                                                dp = potentialDp;
                                                found = true;

                                                // Merges in the queried packet's entries without
                                                // overwriting keys the discovered printer already
                                                // has. Example: a map with an address gains
                                                // SERIAL_NUMBER from the packet, while its existing
                                                // address entry stays.
                                                foreach (var key in potentialDpPacket.Keys)
                                                {
                                                    if (!dp.DiscoveryDataMap.ContainsKey(key))
                                                    {
                                                        dp.DiscoveryDataMap.Add(key, potentialDpPacket[key]);
                                                    }
                                                }

                                                // A serial match completes the task even when
                                                // waitForFinish is false. The return then skips the
                                                // delay and the retry below.
                                                tcs.TrySetResult(dp);

                                                return;
                                            }
                                        }
                                    }
                                }

                                // USB uses its own buffer duration, which applies both before a
                                // retry and before giving up.
                                await Task.Delay(Durations.DiscoveryRetryUsbBufferDuration).ConfigureAwait(false);

                                // USB has no direct-address fallback. It retries until the
                                // deadline, and past it completes with null. When found is true,
                                // neither branch runs and the result was already set.
                                if (!found && DateTime.UtcNow < startTime.Add(timeout))
                                {
                                    potentialDps.Clear();

                                    this.Log().Debug($"RETRY - Android usb, time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                    await TryDiscoveringDevice(discoveryInfo, timeout, startTime, waitForFinish, verifyUsb, tcs, isManualDiscovery).ConfigureAwait(false);
                                }
                                else if (!found)
                                {
                                    this.Log().Debug($"NO RETRY - Android usb, time elapsed: {(DateTime.UtcNow - startTime).TotalSeconds:0.##} seconds");
                                    tcs.TrySetResult(null);
                                    return;
                                }

                            }
                        },
                        (message) =>
                        {
                            ReactiveUI.MessageBus.Current.SendMessage(new GeneralException(new DiscoveryException(message), "TryDiscoveringDevice", nameof(AndroidPrintSearch)));
                            hasException = true;
                            tcs.TrySetResult(null);
                        });

                        UsbDiscoverer.FindPrinters(_context, deviceManagerUsb);
                        break;
                }
            }
            catch (Exception e)
            {
                // Reports the exception on the message bus and completes with null, so the task
                // returned below is already finished.
                ReactiveUI.MessageBus.Current.SendMessage(new GeneralException(e, "TryDiscoveringDevice", nameof(AndroidPrintSearch)));
                tcs.TrySetResult(null);
            }

            // Returns the shared task; unless an early path above has already completed it, the
            // callbacks or the timeout complete it later.
            return tcs.Task;
        }

        /// <summary>
        /// Builds a Connection from a description string for the given type. Both Bluetooth types
        /// return null when Bluetooth cannot be enabled. USB goes through ConnectionManager, and
        /// every other type is built by ConnectionBuilder on a task pool thread. The finally block
        /// logs the elapsed time on every exit, including the early null returns and thrown
        /// exceptions.
        /// </summary>
        public async Task<Connection> BuildConnection(ConnectionType connectionType, string descriptionString)
        {
            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();

            var connMan = new ConnectionManager();

            try
            {
                switch (connectionType)
                {
                    case ConnectionType.Bluetooth:
                        if (!await BluetoothHelpers.EnableBluetooth(_context).ConfigureAwait(false))
                            return null;

                        return connMan.GetBluetoothConnection(descriptionString);
                    case ConnectionType.BluetoothLE:
                        if (!await BluetoothHelpers.EnableBluetooth(_context).ConfigureAwait(false))
                            return null;

                        return connMan.GetBluetoothLEConnection(descriptionString, _context);
                    case ConnectionType.USB:
                        return await connMan.GetUsbConnection(descriptionString);
                    default:
                        return await Task.Run(() => ConnectionBuilder.Build(descriptionString)).ConfigureAwait(false);
                }
            }
            finally
            {
                stopWatch.Stop();
                this.Log().Debug($"[performance] build connection for {connectionType} time : {stopWatch.Elapsed.ToSecondsDisplay()}");
            }
        }


        /// <summary>
        /// Fallback that asks the address directly for a discovery packet and returns null when
        /// none comes back. A printer object is built only for Bluetooth LE, Bluetooth, TCP and
        /// UDP; any other type returns null. If a constructor throws, the error is reported on the
        /// message bus and null is returned.
        /// </summary>
        async Task<DiscoveredPrinter> AttemptFindPrinterManually(ConnectionType connectionType, string address)
        {
            var discoveryPacket = await DiscoveryUtility.GetPacketForAddress(connectionType, address, this.Log()).ConfigureAwait(false);
            if (discoveryPacket == null)
                return null;

            DiscoveredPrinter printer = null;
            try
            {
                switch (connectionType)
                {
                    case ConnectionType.BluetoothLE:
                        printer = new DiscoveredPrinterBluetoothLe(address, discoveryPacket.TryGetValueAsString("FRIENDLY_NAME") ?? discoveryPacket.TryGetValueAsString("SYSTEM_NAME"), _context);
                        break;
                    case ConnectionType.Bluetooth:
                        printer = new DiscoveredPrinterBluetooth(address, discoveryPacket.TryGetValueAsString("FRIENDLY_NAME") ?? discoveryPacket.TryGetValueAsString("SYSTEM_NAME"));
                        break;
                    case ConnectionType.TCP:
                    case ConnectionType.UDP:
                        printer = new DiscoveredPrinterNetwork(discoveryPacket);
                        break;
                }
            }
            catch (Exception e)
            {
                ReactiveUI.MessageBus.Current.SendMessage(new GeneralException(new DiscoveryException(e.Message), "AttemptFindPrinterManually", nameof(AndroidPrintSearch)));
                printer = null;
            }

            return printer;
        }

        /// <summary>
        /// Fallback that checks only whether the printer answers at the address, returning null
        /// when it does not. Only Bluetooth LE and Bluetooth produce a printer, with an empty name;
        /// for other types the result is null even when the printer responds. Constructor
        /// exceptions are reported on the message bus and yield null.
        /// </summary>
        async Task<DiscoveredPrinter> AttemptConfirmPrinterIsResponsive(ConnectionType connectionType, string address)
        {
            var printerIsResponsive = await DiscoveryUtility.PrinterIsResponsive(connectionType, address, this.Log()).ConfigureAwait(false);
            if (!printerIsResponsive)
                return null;

            DiscoveredPrinter printer = null;
            try
            {
                switch (connectionType)
                {
                    case ConnectionType.BluetoothLE:
                        printer = new DiscoveredPrinterBluetoothLe(address, String.Empty, _context);
                        break;
                    case ConnectionType.Bluetooth:
                        printer = new DiscoveredPrinterBluetooth(address, String.Empty);
                        break;
                }
            }
            catch (Exception e)
            {
                ReactiveUI.MessageBus.Current.SendMessage(new GeneralException(new DiscoveryException(e.Message), "AttemptConfirmPrinterIsResponsive", nameof(AndroidPrintSearch)));
                printer = null;
            }

            return printer;
        }
    }
}
