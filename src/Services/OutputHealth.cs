/*
 * Three-way verdict on an output: valid, invalid or deferred.
 */
namespace VectorForge.Services;

public enum OutputHealth { Valid, Invalid, Deferred }
