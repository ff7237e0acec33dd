/*
 * Defines the three tone choices: Formal, Friendly and Short.
 */
namespace TelveDor;

/// <summary>
/// Formal is zero, so it is the default for an unset Tone.
/// </summary>
enum Tone { Formal, Friendly, Short }
