/*
 * Immutable positional record pairing two strings, a current key prefix and a new spare key,
 * compared by value.
 */
namespace Alnorel.CyraVan.Agent.Services;

public record RotateKeyCommand(
    string CurrentKeyPrefix,
    string NewSpareKey);
