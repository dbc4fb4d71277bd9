/*
 * Defines a sealed exception type that carries only a message string.
 */
namespace Calrizo.Wallet.Everywhere;

public sealed class MicrophoneException(string message) : Exception(message);
