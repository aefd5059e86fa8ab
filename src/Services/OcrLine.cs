namespace PelsaTo.App.Services;

/// <summary>One recognized text line with its pixel position and size.</summary>
public readonly record struct OcrLine(string Text, double X, double Y, double Width, double Height);
