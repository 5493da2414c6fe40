/*
 * An exception class that carries only a message string.
 */
namespace NasSync.Engine;

sealed class FatalException(string message) : Exception(message);
