/*
 * Marker event with no data; only its type carries meaning.
 */
using Redbus.Events;

namespace TelroFen.Lib.Events;

public class ConfigurationUploaderPreferenceChanged : EventBase;
