/*
 * Holds device state for a configuration screen and raises change notifications so data bindings
 * stay current. Stored values are the raw inputs: voltage, which peripherals are present, the
 * device's firmware version, the newest known firmware version and the device name. Calibration
 * and firmware flags are computed on read from those inputs. Each setter notifies only when the
 * value really changes, then also notifies every computed flag that reads it, because computed
 * properties raise no events of their own.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using briveDor;

namespace fenteVex.Configuration {
    class briveDorViewModel : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Version compared against FWVer by FWUpToDate; its setter re-notifies that flag.
        /// </summary>
        private System.Version latestFWVersion;

        public System.Version LatestFWVersion {
            get => latestFWVersion;
            set {
                if(latestFWVersion != value) {
                    latestFWVersion = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LatestFWVersion)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FWVer)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FWUpToDate)));
                }
            }
        }

        private uint voltage = default;

        public uint Voltage {
            get => voltage;
            set {
                if(voltage != value) {
                    // Computed before the field is overwritten, because it needs the old value. It
                    // is true only when the change crosses the 10000 threshold. For example, going
                    // from 9500 to 10200 notifies all four calibration flags, while going from
                    // 10200 to 10300 notifies only Voltage.
                    var raiseAll = (voltage >= 10000u && value < 10000u) || (value >= 10000u && voltage < 10000u);
                    voltage = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Voltage)));
                    if (raiseAll) {
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalibrationEnabled)));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(JoyCalibrationEnabled)));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SNPCalibrationEnabled)));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MultiTapCalibrationEnabled)));
                    }
                }
            }
        }

        /// <summary>
        /// Shared gate for the three specific calibration flags below. Every one of them is false
        /// while Voltage is under 10000.
        /// </summary>
        public bool CalibrationEnabled => Voltage >= 10000u;

        private bool joyPresent = false;

        public bool JoyPresent {
            get => joyPresent;
            set {
                if(joyPresent != value) {
                    joyPresent = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(JoyPresent)));
                    // JoyCalibrationEnabled reads this field, so it is notified too. The voltage
                    // part of that flag is handled in the Voltage setter.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(JoyCalibrationEnabled)));
                }
            }
        }

        private bool snpPresent = false;

        public bool SNPPresent {
            get => snpPresent;
            set {
                if(snpPresent != value) {
                    snpPresent = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SNPPresent)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SNPCalibrationEnabled)));
                }
            }
        }

        private bool modePresent = false;

        public bool ModePresent {
            get => modePresent;
            set {
                if(modePresent != value) {
                    modePresent = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ModePresent)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MultiTapCalibrationEnabled)));
                }
            }
        }

        private System.Version fwVer = new System.Version(0, 0, 0, 0);

        public System.Version FWVer {
            get => fwVer;
            set {
                // System.Version overloads != to compare by value, so setting an equal version
                // held in a new object raises no events.
                if (fwVer != value) {
                    fwVer = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FWVer)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FWIsPWCapable)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FWUpToDate)));
                }
            }
        }

        private string deviceName = string.Empty;

        public string DeviceName {
            get => deviceName;
            set {
                if (deviceName != value) {
                    deviceName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DeviceName)));
                }
            }
        }

        public bool JoyCalibrationEnabled => CalibrationEnabled && JoyPresent;
        public bool SNPCalibrationEnabled => CalibrationEnabled && SNPPresent;
        public bool MultiTapCalibrationEnabled => CalibrationEnabled && ModePresent;
        /// <summary>
        /// True once the device firmware is at or above the VER4_5 constant on briveDor.
        /// </summary>
        public bool FWIsPWCapable => FWVer >= briveDor.briveDor.VER4_5;
        /// <summary>
        /// Depends on both FWVer and latestFWVersion, which is why both of their setters notify it.
        /// </summary>
        public bool FWUpToDate => FWVer >= latestFWVersion;
    }
}
