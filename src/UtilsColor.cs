/*
 * Produces lists of visually distinct colors. GenerateDistinctColors returns a fixed palette for
 * counts up to six. For larger counts it fills an evenly spaced hue/saturation/value grid by
 * calling FromHSV for each cell, then draws the requested number of cells at random without
 * repeats. FromHSV converts HSV to RGB, with hue in degrees and saturation and value in 0..1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PseudorandomForRhino
{
    internal class UtilsColor
    {
        /// <summary>
        /// Counts 0 to 6 return a prefix of the same fixed six-color list, so small results are
        /// deterministic. Larger counts give a random selection that differs between calls.
        /// </summary>
        public static List<Color> GenerateDistinctColors(int desiredColorCount)
        {
            if (desiredColorCount == 0)
            {
                return new List<Color>();
            }

            if (desiredColorCount == 1)
            {
                return new List<Color>
                {
                    Color.Red
                };
            }

            if (desiredColorCount == 2)
            {
                return new List<Color>
                {
                    Color.Red,
                    Color.Blue
                };
            }

            if (desiredColorCount == 3)
            {
                return new List<Color>
                {
                    Color.Red,
                    Color.Blue,
                    Color.Green
                };
            }

            if (desiredColorCount == 4)
            {
                return new List<Color>
                {
                    Color.Red,
                    Color.Blue,
                    Color.Green,
                    Color.Cyan,
                };
            }

            if (desiredColorCount == 5)
            {
                return new List<Color>
                {
                    Color.Red,
                    Color.Blue,
                    Color.Green,
                    Color.Cyan,
                    Color.Magenta
                };
            }

            if (desiredColorCount == 6)
            {
                return new List<Color>
                {
                    Color.Red,
                    Color.Blue,
                    Color.Green,
                    Color.Cyan,
                    Color.Magenta,
                    Color.Yellow
                };
            }

            // Define the HSV color space cube
            var maxSaturation = 1.0;
            // Saturation spans 0.5 to 1.0 and value spans 0.5 to 0.8, so no grid color has
            // saturation or value below 0.5.
            var minSaturation = 0.5;
            var minValue = 0.5;
            var maxValue = 0.8;

            // Determine the dimensions of the color space cube
            int dimension = (int)Math.Ceiling(Math.Pow(desiredColorCount, 1.0 / 3.0));

            // Compute the increments in each dimension
            double hueIncrement = 360.0 / dimension;
            // This branch is reached only for counts of 7 or more, where dimension is at least 2,
            // so neither division by dimension - 1 can be by zero. Example: a count of 7 has cube
            // root 1.91, giving dimension 2, hue steps of 180 degrees, saturations 0.5 and 1.0,
            // and values 0.5 and 0.8, which makes 8 candidates.
            double saturationIncrement = (maxSaturation - minSaturation) / (dimension - 1);
            double valueIncrement = (maxValue - minValue) / (dimension - 1);

            // Generate the distinct colors
            var availableColors = new List<Color>();
            var random = new Random();

            for (int h = 0; h < dimension; h++)
            {
                // Hue runs from 0 up to but not including 360, so the first and last hue columns
                // never land on the same hue.
                double hue = h * hueIncrement;

                for (int s = 0; s < dimension; s++)
                {
                    double saturation = minSaturation + s * saturationIncrement;

                    for (int v = 0; v < dimension; v++)
                    {
                        double value = minValue + v * valueIncrement;

                        Color color = FromHSV(hue, saturation, value);
                        availableColors.Add(color);
                    }
                }
            }

            // Select desiredColorCount number of distinct colors randomly
            var selectedColors = new List<Color>();

            // dimension cubed is always at least the requested count, so the loop ends on the
            // count; the second test only guards against an exhausted grid.
            while (selectedColors.Count < desiredColorCount && availableColors.Count > 0)
            {
                int randomIndex = random.Next(availableColors.Count);
                selectedColors.Add(availableColors[randomIndex]);
                // Removing each drawn cell means no grid cell is chosen twice.
                availableColors.RemoveAt(randomIndex);
            }

            return selectedColors;
        }

        /// <summary>
        /// hi is the 60-degree sector and f is the position within that sector; the % 6 maps a hue
        /// of 360 back to sector 0. Convert.ToInt32 rounds half to even. Example: hue 180,
        /// saturation 1 and value 0.5 give hi 3, f 0 and a scaled value of 127.5, so v and q are
        /// 128, p and t are 0, and the result is (0, 128, 128). Components outside 0..255 make
        /// Color.FromArgb throw.
        /// </summary>
        public static Color FromHSV(double hue, double saturation, double value)
        {
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            double f = hue / 60 - Math.Floor(hue / 60);

            value *= 255;
            int v = Convert.ToInt32(value);
            int p = Convert.ToInt32(value * (1 - saturation));
            int q = Convert.ToInt32(value * (1 - f * saturation));
            int t = Convert.ToInt32(value * (1 - (1 - f) * saturation));

            if (hi == 0)
            {
                return Color.FromArgb(255, v, t, p);
            }
            else if (hi == 1)
            {
                return Color.FromArgb(255, q, v, p);
            }
            else if (hi == 2)
            {
                return Color.FromArgb(255, p, v, t);
            }
            else if (hi == 3)
            {
                return Color.FromArgb(255, p, q, v);
            }
            else if (hi == 4)
            {
                return Color.FromArgb(255, t, p, v);
            }
            else
            {
                return Color.FromArgb(255, v, p, q);
            }
        }
    }
}
