/*
 * Declares the licence states the desktop app can be in, from unchecked to needing sign-in.
 */
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace WelroVia.Desktop.Cloud;

public enum LicenceState { NotChecked, Active, Offline, ReadOnly, NeedsMove, NoSeat, NotDesktop, SignIn }
