/*
 * Holds one hotkey's action, key text, registration result and error.
 */
namespace PelsaTo.App.Services;

public sealed record HotkeyBinding(string Action, string KeyText, bool Registered, string? Error);
