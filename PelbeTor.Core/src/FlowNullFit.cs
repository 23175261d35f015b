/*
 * Holds the result of a weighted null fit over an axis.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record FlowNullFit(double[] Axis, double[] Weights, double[] Amplitudes, double[][] Prediction, double Rmse, double Lambda, bool Converged, double EdgeWeight);
