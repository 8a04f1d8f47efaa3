using System;
using BitMiracle.LibTiff.Classic;

namespace TorraNor.LandeFen.CardManagers.Falcon
{
    public class TiffUtils
    {
        /// <summary>
        /// Numeric tag codes are cast to TiffTag; the matching field infos below register them
        /// under these codes and names.
        /// </summary>
        private const TiffTag ModelTiePointTag = (TiffTag)33922;
        private const TiffTag ModelPixelScaleTag = (TiffTag)33550;

        #region TagFieldInfos
        public static TiffFieldInfo CreateAsciiTag(TiffTag tag)
        {
            // Read and write counts of -1 let the ASCII value have any length. ReadTag(string)
            // trims trailing spaces and nulls from what comes back.
            var t = new TiffFieldInfo(tag, -1, -1, TiffType.ASCII, FieldBit.Custom, true, false, tag.ToString());
            return t;
        }

        public static TiffFieldInfo CreateShortTag(TiffTag tag)
        {
            var t = new TiffFieldInfo(tag, 1, 1, TiffType.SHORT, FieldBit.Custom, false, false, tag.ToString());
            return t;
        }

        public static TiffFieldInfo CreateIntTag(TiffTag tag)
        {
            var t = new TiffFieldInfo(tag, 1, 1, TiffType.LONG, FieldBit.Custom, false, false, tag.ToString());
            return t;
        }

        public static TiffFieldInfo CreateDoubleTag(TiffTag tag)
        {
            var t = new TiffFieldInfo(tag, 1, 1, TiffType.DOUBLE, FieldBit.Custom, false, false, tag.ToString());
            return t;
        }

        public static TiffFieldInfo CreateGuidTag(TiffTag tag)
        {
            // Sixteen bytes matches Guid.ToByteArray, and ReadTag(Guid) only accepts a count of
            // 16.
            var t = new TiffFieldInfo(tag, 16, 16, TiffType.UNDEFINED, FieldBit.Custom, false, false, tag.ToString());
            return t;
        }

        public static TiffFieldInfo CreateModelTiePointTag()
        {
            // passCount is true, so callers must pass an explicit count with the array, as
            // WriteModelTiePointTag does. GetField then returns [count, array].
            var t = new TiffFieldInfo(ModelTiePointTag, 6, 6, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelTiePoint");
            return t;
        }

        public static TiffFieldInfo CreateModelPixelScaleTag()
        {
            // Three doubles; like the tie point, the count is passed alongside the array.
            var t = new TiffFieldInfo(ModelPixelScaleTag, 3, 3, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelPixelScale");
            return t;
        }
        #endregion

        #region Read
        /// <summary>
        /// Reads the given tag from the Tiff image and converts it to a string value. If the tag does not exist, the default value is returned.
        /// </summary>
        public static string ReadTag(Tiff image, TiffTag tag, string defaultValue)
        {
            FieldValue[] values = image.GetField(tag);
            if (values == null)
                return defaultValue;

            // note that some tags can have two values to specify the count of data items
            if (values.Length == 1)
                return values[0].ToString();
            else
                return values[1].ToString().TrimEnd(' ', '\0');
        }
        /// <summary>
        /// Reads the given tag from the Tiff image and converts it to a Guid value. If the tag does not exist, the default value is returned.
        /// </summary>
        public static Guid ReadTag(Tiff image, TiffTag tag, Guid defaultValue)
        {
            FieldValue[] values = image.GetField(tag);
            if (values == null)
                return defaultValue;

            // note that some tags can have two values to specify the count of data items
            if (values.Length == 1)
                return new Guid(values[0].ToByteArray());
            else if (values.Length == 2 && values[0].ToInt() == 16)
                return new Guid(values[1].ToByteArray());
            else
                return defaultValue;
        }

        /// <summary>
        /// Reads the given tag from the Tiff image and converts it to a numeric value. If the tag does not exist, the default value is returned.
        /// </summary>
        public static T ReadTag<T>(Tiff image, TiffTag tag, T defaultValue) where T : struct
        {
            FieldValue[] values = image.GetField(tag);
            if (values == null)
                return defaultValue;
            try
            {
                // Enums are read as a short and parsed from its numeric text. Enum.Parse accepts a
                // number that matches no named member, so undefined values pass through.
                if (defaultValue is Enum)
                    return (T)Enum.Parse(defaultValue.GetType(), (values.Length == 1 ? values[0].ToShort() : values[1].ToShortArray()[0]).ToString());
                else if (defaultValue is short)
                {
                    if (values.Length == 1)
                        return (T)(object)values[0].ToShort();
                    else
                        return (T)(object)values[1].ToShortArray()[0];
                }
                else if (defaultValue is int)
                {
                    if (values.Length == 1)
                        return (T)(object)values[0].ToInt();
                    else
                        return (T)(object)values[1].ToIntArray()[0];
                }
                else if (defaultValue is double)
                {
                    if (values.Length == 1)
                        return (T)(object)values[0].ToDouble();
                    else
                        return (T)(object)values[1].ToDoubleArray()[0];
                }
                else
                    return (T)values[1].Value;
            }
            catch
            {
                // Every conversion or index failure yields the default, so a malformed tag is
                // indistinguishable from a missing one.
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads the ModelTiePoint tag from the Tiff image and converts it to a double array.
        /// </summary>
        public static double[] ReadTiePointTag(Tiff image)
        {
            // Unlike ReadTag, this assumes the tag exists. A missing tag leaves values null and
            // the next line throws.
            FieldValue[] values = image.GetField(ModelTiePointTag);
            // Index 1 holds the array, because index 0 carries the passed count.
            return values[1].ToDoubleArray();
        }
        #endregion

        #region Write
        /// <summary>
        /// Writes the given enumeration value to a Tiff image field. The enumeration value is converted to an integer value.
        /// </summary>
        public static void WriteTag(Tiff image, TiffTag tag, System.Enum value)
        {
            // Enums are stored as their Int32 value.
            image.SetField(tag, Convert.ToInt32(value));
        }

        /// <summary>
        /// Writes the given double value to a Tiff image field.
        /// </summary>
        public static void WriteTag(Tiff image, TiffTag tag, double value)
        {
            image.SetField(tag, value);
        }

        /// <summary>
        /// Writes the given integer value to a Tiff image field.
        /// </summary>
        public static void WriteTag(Tiff image, TiffTag tag, short value)
        {
            image.SetField(tag, value);
        }

        /// <summary>
        /// Writes the given integer value to a Tiff image field.
        /// </summary>
        public static void WriteTag(Tiff image, TiffTag tag, int value)
        {
            image.SetField(tag, value);
        }

        /// <summary>
        /// Writes the given Guid value to a Tiff image field.
        /// </summary>
        public static void WriteTag(Tiff image, TiffTag tag, Guid value)
        {
            image.SetField(tag, value.ToByteArray());
        }

        /// <summary>
        /// Writes the given string value to a Tiff image field.
        /// </summary>
        public static void WriteTag(Tiff image, TiffTag tag, string value)
        {
            image.SetField(tag, value);
        }

        /// <summary>
        /// Writes the given array of grid points to an image as a ModelTiePoint tag.
        /// </summary>
        public static void WriteModelTiePointTag(Tiff image, double[] tiePoints)
        {
            // The count must accompany the array because the field info sets passCount. For
            // example, six doubles give a count of 6.
            image.SetField(ModelTiePointTag, tiePoints.Length, tiePoints);
        }

        /// <summary>
        /// Writes the given array of point scale values to an image as a ModelPixelScale tag.
        /// </summary>
        public static void WriteModelPixelScaleTag(Tiff image, double[] pixelScales)
        {
            image.SetField(ModelPixelScaleTag, pixelScales.Length, pixelScales);
        }
        #endregion
    }
}
