/*
 * Samples Bezier curves and produces MD5 digests as lowercase hex text. The curve method evaluates
 * the curve at evenly spaced parameters by repeated interpolation. The two hash methods share one
 * static MD5 instance: one hashes a file's bytes, the other a string's UTF-8 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xna.Framework;

namespace osu.Helpers
{
    /// <summary>
    /// Math stuff!
    /// </summary>
    class MathHelper
    {
        /// <summary>
        /// A single hasher is created once and reused by both hash methods.
        /// </summary>
        static MD5 md5Hasher = MD5.Create();

        /// <summary>
        /// Creates a bezier curve by repeated linear interpolation of the control points.
        /// </summary>
        /// <param name="input">Control points required to create a bezier curve.</param>
        /// <returns>A list of Vector2's representing the curve.</returns>
        internal static List<Vector2> CreateBezier(List<Vector2> input)
        {
            Vector2[] pathControlPoints = new Vector2[input.Count];

            List<Vector2> output = new List<Vector2>();
            // Each control point adds 50 samples, so 3 points give 150. The parameter i/cnt runs
            // from 0 to 149/150, so the final control point itself is never added. Empty input
            // gives cnt 0 and an empty list.
            int cnt = 50 * input.Count;
            for (int i = 0; i < cnt; ++i)
            {
                // The working copy is refilled for every sample because the interpolation below
                // overwrites it in place.
                int length = input.Count;
                for (int j = 0; j < length; j++)
                    pathControlPoints[j] = input[j];
                // Each level shrinks the active range by one, so slot 0 ends up holding the curve
                // point for this parameter.
                for (int level = 0; level < length; level++)
                    for (int i2 = 0; i2 < length - level - 1; i2++)
                        Vector2.Lerp(ref pathControlPoints[i2], ref pathControlPoints[i2 + 1], (float)i / (float)cnt, out pathControlPoints[i2]);
                output.Add(pathControlPoints[0]);
            }
            return output;
        }

        internal static string GetMd5(string path)
        {
            Stream fileStream = null;
            try
            {
                fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);              
                byte[] hash = md5Hasher.ComputeHash(fileStream);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits, so the 16-byte digest becomes 32
                    // characters.
                    sb.Append(hash[i].ToString("x2"));
                }
                fileStream.Close();
                return sb.ToString();
            }
            catch (Exception e)
            {
                if (fileStream != null)
                    fileStream.Close();
                // Nothing is thrown here. The caller receives "fail" plus the exception text
                // instead of a digest.
                return "fail" + e;
            }
        }
        internal static string GetMd5String(string instr)
        {
            byte[] hash = md5Hasher.ComputeHash(new UTF8Encoding().GetBytes(instr));//Same as GetMD5, using just a string.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

    }
}
