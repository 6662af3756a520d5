/*
 * Tracks the set of device paths that DeviceManagement reports for one GUID and tells subclasses
 * when that set changes. The constructor records the paths present at creation without raising
 * anything. PollPortalConnection must be called repeatedly by the owner; each call re-queries the
 * paths and, if any path appeared or disappeared, replaces the stored list and then raises the
 * protected change event. Subscribers receive null and read devicepaths to see the new set.
 */
namespace FlashPortal {
    using System.Collections.Generic;
    using System.Linq;
    using System;
    
    
    /// <summary>
    /// Base class for XboxSpyroManager, maybe something else in the future
    /// </summary>
    public class GenericManager: IDisposable {
        
        private readonly List<string> _devicepaths = new List<string>();
        
        private readonly Guid guid;
        
        private readonly DeviceManagement device_management = new DeviceManagement();
        
        private readonly IntPtr device_notification_handle;
        
        /// <summary>
        /// The accessors are synchronized on the instance, so adding and removing handlers from
        /// different threads does not lose a subscription.
        /// </summary>
        protected event Action<XboxSpyroPortal> on_devicepaths_changed {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                this.devicepaths_changed_handler = ((Action<XboxSpyroPortal>)(global::System.Delegate.Combine(this.devicepaths_changed_handler, value)));
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                this.devicepaths_changed_handler = ((Action<XboxSpyroPortal>)(global::System.Delegate.Remove(this.devicepaths_changed_handler, value)));
            }
        }

        /// <summary>
        /// Starting with an empty delegate lets PollPortalConnection invoke the handler without a
        /// null check, even when nobody has subscribed.
        /// </summary>
        private Action<XboxSpyroPortal> devicepaths_changed_handler = delegate (XboxSpyroPortal t) { };
        
        /// <summary>
        /// Returns the internal list itself, so a caller holding it sees each replacement made by
        /// later polls.
        /// </summary>
        protected System.Collections.Generic.IEnumerable<string> devicepaths {
            get {
                return _devicepaths;
            }
        }
        
        protected GenericManager(Guid guid) {
            this.guid = guid;
            _devicepaths.AddRange(device_management.FindDeviceFromGuid(guid));
        }
        
        /// <summary>
        /// Release all resources allocated for device notifications.
        /// </summary>
        ~GenericManager() {
            dispose();
        }
        
        /// <summary>
        /// Release resources allocated for device notifications.
        /// </summary>
        public virtual void Dispose() {
            dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Builds the symmetric difference of old and new paths; for example, old {A,B} and new
        /// {B,C} give {C,A}, the list becomes {B,C}, and the event fires once.
        /// </summary>
        public void PollPortalConnection() {
            IEnumerable<string> new_devicepaths = this.device_management.FindDeviceFromGuid(this.guid);
            List<string> changed_devicepaths = new List<string>();

            foreach (string path in new_devicepaths) {
                if (!_devicepaths.Contains(path)) {
                    changed_devicepaths.Add(path);
                }
            }
            foreach (string path in _devicepaths) {
                if (!new_devicepaths.Contains(path)) {
                    changed_devicepaths.Add(path);
                }
            }
            
            // True when a path came or went; an unchanged set raises nothing.
            if (changed_devicepaths.Count != 0) {
                _devicepaths.Clear();
                _devicepaths.AddRange(new_devicepaths);

                // The argument is always null here, so handlers must re-read devicepaths.
                devicepaths_changed_handler(null);

            }
        }
        
        private void dispose() {
            device_management.StopReceivingDeviceNotifications(device_notification_handle);
        }
    }
}
