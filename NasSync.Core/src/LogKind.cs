/*
 * Names six kinds of log line, from Header to Plain; Header is the zero default.
 */
namespace NasSync.Core;

public enum LogKind { Header, Bad, Warn, Good, Quiet, Plain }
