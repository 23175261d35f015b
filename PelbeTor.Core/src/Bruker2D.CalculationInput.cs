/*
 * Declares two immutable records that carry a processed 2D spectrum: a ppm axis, an intensity
 * matrix, metadata and a receipt.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace PelbeTor.Core
{
    /// <summary>
    /// Adds BValuesSi and Rows; arrays are held by reference, so record equality compares array
    /// identity, not contents.
    /// </summary>
    public sealed record Bruker2DCalculationInput(
        double[] Ppm,
        double[,] Intensities,
        double[] BValuesSi,
        IReadOnlyList<Bruker2DRowIdentity> Rows,
        Bruker2DMetadata Metadata,
        Bruker2DInputReceipt Receipt);

    public sealed record BrukerProcessed2D(
        double[] Ppm,
        double[,] Intensities,
        Bruker2DMetadata Metadata,
        Bruker2DInputReceipt Receipt);
}
