namespace FlashPortal {
    using System.Collections.Generic;
    using System.Linq;
    using System;
    
    /// <summary>
    /// Implementation file for the XboxSpyroManager
    /// </summary>
    public class XboxSpyroManager: GenericManager {
        
        /// <summary>
        /// The maxmim number of supported Spyro Portals
        /// </summary>
        private const int MAX_SUPPORTED_PORTALS = 1;
        
        /// <summary>
        /// The GUID used by the device to assign it a unique ID
        /// </summary>
        private static readonly Guid SPYROGUID = new Guid("{B323AD0E-ADA8-4d64-AA53-4B46E5843312}");
        
        private static readonly XboxSpyroPortal[] deviceorder = new XboxSpyroPortal[1];
        
        /// <summary>
        /// Portals held here are disposed and the map is cleared on Dispose, under a lock on the
        /// map itself.
        /// </summary>
        private readonly Dictionary<string, XboxSpyroPortal> devices = new Dictionary<string, XboxSpyroPortal>();
        
        private XboxSpyroPortal mController;

        private event Action<XboxSpyroPortal> onplug {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                this.plugdo = ((Action<XboxSpyroPortal>)(global::System.Delegate.Combine(this.plugdo, value)));
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                this.plugdo = ((Action<XboxSpyroPortal>)(global::System.Delegate.Remove(this.plugdo, value)));
            }
        }
        
        private event Action<XboxSpyroPortal> onunplug {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                this.unplugdo = ((Action<XboxSpyroPortal>)(global::System.Delegate.Combine(this.unplugdo, value)));
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                this.unplugdo = ((Action<XboxSpyroPortal>)(global::System.Delegate.Remove(this.unplugdo, value)));
            }
        }

        /// <summary>
        /// Empty defaults let these be invoked without a null check; a null callback given to the
        /// constructor combines to the same empty handler.
        /// </summary>
        private Action<XboxSpyroPortal> plugdo = delegate (XboxSpyroPortal t) { };
        private Action<XboxSpyroPortal> unplugdo = delegate (XboxSpyroPortal t) { };

        /// <summary>
        /// Create the XboxSpyroManager object, which handles device connections and disconnections
        /// </summary>
        /// <param name="onplug">The callback to call on device connection.</param>
        /// <param name="onunplug">The callback to call on device disconnection.</param>
        public XboxSpyroManager(Action<XboxSpyroPortal> onplug, Action<XboxSpyroPortal> onunplug) : 
                base(SPYROGUID) {
            this.plugdo += onplug;
            this.unplugdo += onunplug;
            // Subscribed after the callbacks are stored, so the first poll that finds a device
            // already reaches the caller; the paths the base constructor found are announced here.
            this.on_devicepaths_changed += new Action<XboxSpyroPortal>(devicepaths_changed);
            devicepaths_changed(null);
        }
        
        /// <summary>
        /// Gets the current XboxSpyroPortal object, or null if not present.
        /// </summary>
        public XboxSpyroPortal XboxPortal {
            // Null until a poll finds a device; the latest device found, until it goes away.
            get {
                return mController;
            }
        }

        /// <summary>
        /// Release all resources allocated for device connections.
        /// </summary>
        public override void Dispose() {
            lock (devices) {
                foreach(XboxSpyroPortal controller in devices.Values) {
                    controller.Dispose();
                }
                devices.Clear();
            }
        }

        private void devicepaths_changed(XboxSpyroPortal unused)
        {
            // Copies the paths so the loop reads a fixed snapshot.
            List<string> dp = new List<string>(this.devicepaths);
            lock (devices)
            {
                // A portal whose path went away is announced, forgotten and released.
                foreach (string path in devices.Keys.Where(known => !dp.Contains(known)).ToList())
                {
                    XboxSpyroPortal gone = devices[path];
                    devices.Remove(path);
                    if (gone == mController)
                    {
                        this.mController = null;
                    }
                    unplugdo(gone);
                    gone.Dispose();
                }
                // Each new path gets its own portal object, announced once.
                foreach (string path in dp.Where(found => !devices.ContainsKey(found)))
                {
                    this.mController = devices[path] = new XboxSpyroPortal(path);
                    plugdo(mController);
                }
            }
        }
    }
}
