/*
 * Delegate turning a text key plus format arguments into a string.
 */
namespace SpeakerBoxDesigner.Shared;

public delegate string Translator(string key, params object[] args);
