/*
 * Declares three AcquiredYMode values: Auto, Full and Manual.
 */
namespace PelbeTor.Prime.App;

internal enum AcquiredYMode { Auto, Full, Manual }
