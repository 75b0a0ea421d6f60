using System;

namespace MiteZo.ViewModels;

/// <summary>
/// Represents a keyboard shortcut item in the Help window. Contains the key combination and the corresponding action.
/// </summary>
/// <param name="Keys">The key combination.</param>
/// <param name="Action">The action executed with the key combination.</param>
public sealed record HelpShortcut(string Keys, string Action);
