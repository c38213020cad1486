/*
 * Immutable records describing a product install: its version, shortcut names, and per-file path
 * and hash entries.
 */
namespace WelviNor;

internal record InstalledFile(string Path, string Sha256);

internal sealed record InstallManifest(
    string Product,
    string Version,
    string[] Shortcuts,
    List<InstalledFile> Files);
