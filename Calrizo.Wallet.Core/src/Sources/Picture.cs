/*
 * Pairs a picture's MIME type with its raw bytes, as one value.
 */
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Sources;

public sealed record Picture(string Mime, byte[] Data);
