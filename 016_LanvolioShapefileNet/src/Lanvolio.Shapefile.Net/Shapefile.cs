/*
 * Presents a shapefile as a read-only list of features by pairing each geometry record from a Shp
 * reader with the attribute record at the same position in a Dbf reader, and writes feature
 * sequences back out as .dbf plus .shp/.shx output. Reads go through an optional sort permutation
 * that maps list positions to record indexes, so indexing, enumeration, CopyTo and GetArray all
 * follow the current sort. The geometry is exposed as one extra trailing attribute whose name and
 * value form (shape record, coordinates or geometry) come from Options. BoundingBox and Range hold
 * the extents that are read from and written to shape headers and records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using TorraNor.Geometry;

namespace Lanvolio.Shapefile.Net
{
    /// <summary>
    /// https://en.wikipedia.org/wiki/Shapefile
    /// http://www.esri.com/library/whitepapers/pdfs/shapefile.pdf
    /// </summary>
    public class Shapefile : IDisposable, IList<Shapefile.Feature>
    {
        /// <summary>
        /// Geometry reader; record i here belongs with attribute record i in dbf.
        /// </summary>
        private readonly Shp shp;
        private readonly Dbf dbf;
        /// <summary>
        /// Turns a shape record into the value appended to attribute lists, chosen once in the
        /// constructor from Options.ShapeAttribute.
        /// </summary>
        private readonly Func<ShapeRecord, object> getShape;
        /// <summary>
        /// Maps a list position to a record index when a sort is active; null means file order.
        /// </summary>
        private int[] sort;

        public AttributesCollection Attributes { get; }
        public Shp.FileHeader ShpHeader => shp.Header;
        public Dbf.FileHeader DbfHeader => dbf.Header;
        /// <summary>
        /// The count comes from the attribute file, so it also bounds the indexer and the sort
        /// array.
        /// </summary>
        public int Count => dbf.Count;

        public Feature this[int index]
        {
            get
            {
                if (index < 0 || index >= this.Count)
                    throw new IndexOutOfRangeException();
                // Bounds are checked against the position first, then the position is mapped
                // through the sort permutation.
                if (sort != null) index = sort[index];
                return this.BuildFeature(index);
            }
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// An explicit dbfPath wins; otherwise the .dbf beside the .shp is used, e.g. "roads.shp"
        /// becomes "roads.dbf". With neither present a FileNotFoundException is thrown after the
        /// Shp has been opened.
        /// </summary>
        private static (Shp, Dbf) GetFiles(string shpPath, string shxPath, string dbfPath, Options options)
        {
            var shp = new Shp(shpPath, shxPath);
            var dbfOptions = new Dbf.Options()
            {
                CaseInsensitive = options?.CaseInsensitive ?? false
            };
            if (dbfPath != null)
                return (shp, new Dbf(dbfPath, dbfOptions, shp.Count));
            if (File.Exists(Path.ChangeExtension(shpPath, ".dbf")))
                return (shp, new Dbf(Path.ChangeExtension(shpPath, ".dbf"), dbfOptions, shp.Count));
            throw new FileNotFoundException("No .dbf file found.");
        }

        /// <summary>
        /// Unlike the path overload there is no fallback: a null dbf stream always throws.
        /// </summary>
        private static (Shp, Dbf) GetFiles(Stream shpFile, Stream shxFile, Stream dbfFile, Options options)
        {
            var shp = new Shp(shpFile, shxFile);
            var dbfOptions = new Dbf.Options()
            {
                CaseInsensitive = options?.CaseInsensitive ?? false
            };
            if (dbfFile != null)
                return (shp, new Dbf(dbfFile, dbfOptions, shp.Count));
            throw new FileNotFoundException("No .dbf file found.");
        }

        public Shapefile(string shpPath, string shxPath = null, string dbfPath = null, Options options = null)
            : this(GetFiles(shpPath, shxPath, dbfPath, options), options)
        { }

        public Shapefile(Stream shpFile, Stream shxFile, Stream dbfFile, Options options = null)
            : this(GetFiles(shpFile, shxFile, dbfFile, options), options)
        { }

        /// <summary>
        /// Receives both readers already opened by GetFiles; a null options object falls back to
        /// defaults (case-sensitive names, Geometry as the shape attribute).
        /// </summary>
        private Shapefile((Shp, Dbf) files, Options options)
        {
            if (options == null)
                options = new Options();
            this.shp = files.Item1;
            this.dbf = files.Item2;
            // The attributes collection gets the same options, so the name of its trailing
            // geometry field matches the value form picked by getShape below.
            this.Attributes = new AttributesCollection(dbf.Fields, options);
            switch (options.ShapeAttribute)
            {
                case ShapeAttribute.Shape:
                    getShape = (s) => s;
                    return;
                case ShapeAttribute.Coords:
                    getShape = (s) => s.Coords;
                    return;
                case ShapeAttribute.Geometry:
                    getShape = (s) => s.Geometry;
                    return;
                default:
                    // Any ShapeAttribute value other than the three handled here is rejected.
                    throw new NotImplementedException();
            }
        }


        #region IDisposable

        public void Dispose() { this.Close(); }
        /// <summary>
        /// Closes the geometry reader first, then the attribute reader; Dispose does the same.
        /// </summary>
        public void Close()
        {
            shp.Close();
            dbf.Close();
        }

        #endregion

        /// <summary>
        /// With a sort active each list is rebuilt by random access in sorted order; otherwise both
        /// files are read in a single sequential pass.
        /// </summary>
        public IEnumerable<IList<object>> EnumerateLists()
        {
            if (sort != null)
                return sort.Select(BuildList);
            else
                return EnumerateListsCore();
        }

        #region ICollection

        public void CopyTo(Feature[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException(nameof(array));
            // The whole collection must fit from arrayIndex onward, e.g. Count 5 needs
            // array.Length of at least arrayIndex + 5.
            if (arrayIndex < 0 || arrayIndex + this.Count > array.Length)
                throw new ArgumentOutOfRangeException(nameof(arrayIndex));
            // Enumerating this follows the current sort, so the array receives features in sorted
            // order.
            foreach (var feature in this)
                array[arrayIndex++] = feature;
        }

        /// <summary>
        /// A null keySelector removes the sort and restores file order.
        /// </summary>
        public void Sort<T>(Func<Feature, T> keySelector,
            bool reverse = false, IComparer<T> comparer = null)
        {
            if (keySelector == null)
            {
                sort = null;
                return;
            }
            // Keys are computed from a full Feature built for each record.
            SortCore((index) => keySelector(BuildFeature(index)),
                reverse, comparer);
        }

        public void SortLists<T>(Func<IList<object>, T> keySelector,
            bool reverse = false, IComparer<T> comparer = null)
        {
            if (keySelector == null)
            {
                sort = null;
                return;
            }
            // Same as Sort, but keys are computed from the plain value lists, which end with the
            // shape value.
            SortCore((index) => keySelector(BuildList(index)),
                reverse, comparer);
        }

        /// <summary>
        /// Builds an identity permutation, evaluates every key once up front, and then sorts the
        /// indexes by their keys. For keys [5, 2, 9] the result is [1, 0, 2], or [2, 0, 1] when
        /// reverse is set. Array.Sort is not stable, so records with equal keys may appear in any
        /// relative order.
        /// </summary>
        private void SortCore<T>(Func<int, T> keySelector,
            bool reverse, IComparer<T> comparer)
        {
            sort = new int[Count];
            for (int i = Count - 1; i >= 0; i--)
                sort[i] = i;
            if (comparer == null)
                comparer = Comparer<T>.Default;
            // Caching the keys keeps the comparison from rebuilding records on every compare.
            var keys = new T[Count];
            for (int i = 0; i < keys.Length; i++)
                keys[i] = keySelector(i);
            Comparison<int> comparison;
            if (reverse)
            {
                comparison = (a, b) => -comparer.Compare(keys[a], keys[b]);
            }
            else
            {
                comparison = (a, b) => comparer.Compare(keys[a], keys[b]);
            }
            Array.Sort(sort, comparison);
        }

        /// <summary>
        /// Returns the attribute values followed by the shape value; out-of-range positions raise
        /// ArgumentOutOfRangeException rather than the IndexOutOfRangeException used by the
        /// indexer.
        /// </summary>
        public object[] GetArray(int index)
        {
            if (index < 0 || index >= this.Count)
                throw new ArgumentOutOfRangeException();
            if (sort != null) index = sort[index];
            return dbf[index].Append(getShape(shp[index])).ToArray();
        }

        #endregion

        #region IEnumerable

        /// <summary>
        /// Sorted order uses random access per record; unsorted order streams both files together.
        /// </summary>
        public IEnumerator<Feature> GetEnumerator()
        {
            if (sort != null)
                return sort.Select(BuildFeature).GetEnumerator();
            else
                return EnumerateFeaturesCore().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        #endregion

        /// <summary>
        /// Random access by record index, used by the indexer, the sort keys and sorted
        /// enumeration.
        /// </summary>
        protected virtual Feature BuildFeature(int index)
        {
            return new Feature(this.Attributes, index, dbf[index], shp[index]);
        }

        /// <summary>
        /// Appends the shape value to the attribute list returned by the Dbf reader, so the list is
        /// one longer than the dbf field count.
        /// </summary>
        protected virtual IList<object> BuildList(int index)
        {
            var data = dbf.GetList(index);
            data.Add(getShape(shp[index]));
            return data;
        }

        /// <summary>
        /// Reads both files in parallel; Zip stops at the shorter sequence and each feature gets
        /// its position in the pass as its index.
        /// </summary>
        protected virtual IEnumerable<Feature> EnumerateFeaturesCore()
        {
            return
                dbf.Zip(shp, (rec, shape) => (rec, shape))
                .Select((x, i) => new Feature(this.Attributes, i, x.Item1, x.Item2));
        }

        protected virtual IEnumerable<IList<object>> EnumerateListsCore()
        {
            // Each attribute list from the Dbf pass gets the shape value of the geometry record at
            // the same position appended before it is yielded.
            foreach (var (data, shape) in
                dbf.EnumerateLists().Zip(shp, (data, shape) => (data, shape)))
            {
                data.Add(getShape(shape));
                yield return data;
            }
        }

        #region IList

        /// <summary>
        /// The list is fixed by the files; members that would change it throw
        /// NotSupportedException.
        /// </summary>
        bool ICollection<Feature>.IsReadOnly => true;

        void ICollection<Feature>.Add(Feature item) => throw new NotSupportedException();

        void ICollection<Feature>.Clear() => throw new NotSupportedException();

        bool ICollection<Feature>.Contains(Feature item) => throw new NotImplementedException();

        bool ICollection<Feature>.Remove(Feature item) => throw new NotSupportedException();

        int IList<Feature>.IndexOf(Feature item) => throw new NotImplementedException();

        void IList<Feature>.Insert(int index, Feature item) => throw new NotSupportedException();

        void IList<Feature>.RemoveAt(int index) => throw new NotSupportedException();

        #endregion


        #region export

        /// <summary>
        /// Writes attributes to the .dbf first, then geometries to the .shp; a null dbfPath
        /// defaults to the .shp path with a .dbf extension.
        /// </summary>
        public static void Write(string shpPath, IEnumerable<Feature> features,
            IEnumerable<Dbf.Field> attributes, Shp.FileHeader shpHeader = null,
            string dbfPath = null, string shxPath = null)
        {
            if (dbfPath == null)
                dbfPath = Path.ChangeExtension(shpPath, ".dbf");
            // GeometryField entries are dropped because the geometry is not stored as a dbf
            // column; the sequence returned by WriteInternal is what feeds the shape writer.
            features = Dbf.WriteInternal(dbfPath, features,
                attributes.Where(f => !(f is GeometryField)));
            Shp.Write(shpPath, features.Select(f => f.Shape), shpHeader, shxPath);
        }

        /// <summary>
        /// Filtering only happens when the collection holds a GeometryField; otherwise the
        /// FieldsCollection itself is passed through unchanged.
        /// </summary>
        public static void Write(string shpPath, IEnumerable<Feature> features,
            Dbf.FieldsCollection fields, Shp.FileHeader shpHeader = null,
            string dbfPath = null, string shxPath = null)
        {
            if (dbfPath == null)
                dbfPath = Path.ChangeExtension(shpPath, ".dbf");
            if (fields.OfType<GeometryField>().Any())
            {
                features = Dbf.WriteInternal(dbfPath, features,
                    fields.Where(f => !(f is GeometryField)));
            }
            else
            {
                features = Dbf.WriteInternal(dbfPath, features, fields);
            }
            Shp.Write(shpPath, features.Select(f => f.Shape), shpHeader, shxPath);
        }

        public static void Write(string shpPath, IEnumerable<Feature> features,
            Dbf.FileHeader dbfHeader, Shp.FileHeader shpHeader = null,
            string dbfPath = null, string shxPath = null)
        {
            if (dbfPath == null)
                dbfPath = Path.ChangeExtension(shpPath, ".dbf");
            // The dbf header is passed as given, without any field filtering.
            features = Dbf.WriteInternal(dbfPath, features, dbfHeader);
            Shp.Write(shpPath, features.Select(f => f.Shape), shpHeader, shxPath);
        }

        /// <summary>
        /// Stream overloads write attributes only when a dbf stream is supplied; otherwise only the
        /// shape (and optional index) output is written.
        /// </summary>
        public static void Write(Stream shp, IEnumerable<Feature> features,
            IEnumerable<Dbf.Field> fields, Shp.FileHeader shpHeader = null,
            Stream dbf = null, Stream shx = null)
        {
            if (dbf != null)
            {
                features = Dbf.WriteInternal(dbf, features,
                    fields.Where(f => !(f is GeometryField)));
            }
            Shp.Write(shp, features.Select(f => f.Shape), shpHeader, shx);
        }

        public static void Write(Stream shp, IEnumerable<Feature> features,
            Dbf.FieldsCollection fields, Shp.FileHeader shpHeader = null,
            Stream dbf = null, Stream shx = null)
        {
            if (dbf != null)
            {
                if (fields.OfType<GeometryField>().Any())
                {
                    features = Dbf.WriteInternal(dbf, features,
                        fields.Where(f => !(f is GeometryField)));
                }
                else
                {
                    features = Dbf.WriteInternal(dbf, features, fields);
                }
            }
            Shp.Write(shp, features.Select(f => f.Shape), shpHeader, shx);
        }

        public static void Write(Stream shp, IEnumerable<Feature> features,
            Dbf.FileHeader dbfHeader, Shp.FileHeader shpHeader = null,
            Stream dbf = null, Stream shx = null)
        {
            if (dbf != null)
            {
                features = Dbf.WriteInternal(dbf, features, dbfHeader);
            }
            Shp.Write(shp, features.Select(f => f.Shape), shpHeader, shx);
        }


        #endregion


        /// <summary>
        /// Placeholder field that stands for the geometry column; type code 'G' with zero sizes, so
        /// reading gives null and writing or measuring produces nothing.
        /// </summary>
        public class GeometryField : Dbf.Field
        {
            public GeometryField(ShapeAttribute attribute)
                : base(-1, attribute.ToString(), 'G', 0, 0, 0)
            {
                // The enum check runs after the base constructor, so an undefined value fails only
                // once the name has been formed from it.
                if (!Enum.IsDefined(typeof(ShapeAttribute), attribute))
                    throw new InvalidEnumArgumentException(nameof(attribute),
                        (int)attribute, typeof(ShapeAttribute));
            }

            public GeometryField(Dbf.Field f)
                : base(f.Index, f.Name, 'G', f.Offset, 0, 0)
            {
                // The copied name must match a ShapeAttribute member name exactly, with
                // case-sensitive comparison.
                if (!((IEnumerable<string>)Enum.GetNames(typeof(ShapeAttribute))).Contains(f.Name))
                    throw new InvalidOperationException(
                        "The field name must be a member of the ShapeAttribute enumeration.");
            }

            /// <summary>
            /// Cloning goes through the copy constructor, which repeats the name check.
            /// </summary>
            public override Dbf.Field Clone() => new GeometryField(this);

            public override object Read(Stream r) => null;

            public override object Parse(byte[] data) => null;

            public override void Write(Stream w, object value) { }

            public override byte[] Format(object value) => ShapeUtil.NoData;

            public override void Format(object value, byte[] data) { }

            public override int Measure(object value) => 0;
        }

        /// <summary>
        /// The dbf fields plus one trailing GeometryField, so Count is one more than the dbf field
        /// count and the geometry always sits last.
        /// </summary>
        public class AttributesCollection : Dbf.FieldsCollection
        {
            public override int Count => base.Count + 1;

            private GeometryField shapeAttribute;

            public override Dbf.Field this[int index]
            {
                get
                {
                    // Indexes below the base count, including negative ones, go to the base
                    // collection; every other index yields the geometry field.
                    if (index < base.Count)
                        return base[index];
                    return shapeAttribute;
                }
                set
                {
                    // Writes past the dbf fields may only replace the geometry field, and only
                    // with another GeometryField.
                    if (index < base.Count)
                        base[index] = value;
                    else if (value is GeometryField)
                        this.shapeAttribute = (GeometryField)value;
                    else throw new InvalidOperationException(
                        "The shape attribute must be a GeometryField.");
                }
            }

            public override Dbf.Field this[string key]
            {
                get
                {
                    // The geometry field name is matched first, honouring the case option, before
                    // the dbf fields are searched.
                    if (string.Compare(key, shapeAttribute.Name, caseInsensitive) == 0)
                        return shapeAttribute;
                    return base[key];
                }
                set
                {
                    if (string.Compare(key, shapeAttribute.ToString(), caseInsensitive) == 0)
                    {
                        if (value is GeometryField)
                            this.shapeAttribute = (GeometryField)value;
                        else throw new InvalidOperationException(
                            "The shape attribute must be a GeometryField.");
                    }
                    else base[key] = value;
                }
            }

            /// <summary>
            /// The base collection only takes the case option; the geometry field is named after
            /// options.ShapeAttribute, which is Geometry when options is null.
            /// </summary>
            public AttributesCollection(IEnumerable<Dbf.Field> fields,
                Options options = null)
                : base(fields, new Dbf.Options()
                {
                    CaseInsensitive = options?.CaseInsensitive ?? false
                })
            {
                this.shapeAttribute = new GeometryField(
                    options?.ShapeAttribute ?? ShapeAttribute.Geometry);
            }

            /// <summary>
            /// The geometry field matches only by reference, not by equal contents.
            /// </summary>
            public override bool Contains(Dbf.Field item) =>
                object.ReferenceEquals(item, this.shapeAttribute) ||
                base.Contains(item);

            public override bool Contains(string key) =>
                string.Compare(key, this.shapeAttribute.Name, caseInsensitive) == 0 ||
                base.Contains(key);

            public override void CopyTo(Dbf.Field[] array, int arrayIndex)
            {
                if (array == null)
                    throw new ArgumentNullException(nameof(array));
                // Room is needed for the dbf fields plus the geometry field after them.
                if (arrayIndex < 0 || array.Length < arrayIndex + this.Count)
                    throw new ArgumentOutOfRangeException(nameof(arrayIndex));
                base.CopyTo(array, arrayIndex);
                array[arrayIndex + base.Count] = this.shapeAttribute;
            }

            /// <summary>
            /// The geometry field always reports the position just after the dbf fields.
            /// </summary>
            public override int IndexOf(Dbf.Field item)
            {
                if (object.ReferenceEquals(item, this.shapeAttribute))
                    return base.Count;
                else
                    return base.IndexOf(item);
            }

            /// <summary>
            /// An insert at the very end (position Count) is moved one down so the new field goes
            /// after the dbf fields but the geometry field stays last; e.g. with 3 dbf fields,
            /// index 4 becomes 3.
            /// </summary>
            public override void Insert(int index, Dbf.Field item)
            {
                if (index == (base.Count + 1)) index--;
                base.Insert(index, item);
            }

            public override bool TryGetValue(string key, out Dbf.Field value)
            {
                if (string.Compare(key, shapeAttribute.Name, caseInsensitive) == 0)
                {
                    value = this.shapeAttribute;
                    return true;
                }
                else return base.TryGetValue(key, out value);
            }

            /// <summary>
            /// Yields the dbf fields in order and then the geometry field.
            /// </summary>
            public override IEnumerator<Dbf.Field> GetEnumerator()
            {
                using (var e = base.GetEnumerator())
                    while (e.MoveNext())
                        yield return e.Current;
                yield return shapeAttribute;
            }
        }

        /// <summary>
        /// Defaults give case-sensitive name lookup and a trailing attribute holding a geometry
        /// object.
        /// </summary>
        public class Options
        {
            public bool CaseInsensitive { get; set; }
            public ShapeAttribute ShapeAttribute { get; set; } = ShapeAttribute.Geometry;
        }

        /// <summary>
        /// Attribute record whose last field is served from the Shape property instead of the
        /// wrapped dbf record; all other fields are read and written through the wrapped record.
        /// </summary>
        public class Feature : Dbf.Record
        {
            protected readonly bool caseInsensitive;
            protected readonly Dbf.Record record;

            public static Feature Create(AttributesCollection attributes,
                int index, byte[] data, ShapeRecord shape)
            {
                // Raw record bytes are wrapped in a BytesRecord bound to the same attributes.
                return new Feature(attributes, index, new Dbf.BytesRecord(attributes, index, data), shape);
            }

            /// <summary>
            /// Overloads taking plain fields wrap them in a new AttributesCollection with default
            /// options, so the trailing attribute is Geometry and lookups are case-sensitive.
            /// </summary>
            public static Feature Create(IEnumerable<Dbf.Field> attributes,
                int index, byte[] data, ShapeRecord shape)
            {
                return Feature.Create(new AttributesCollection(attributes),
                    index, data, shape);
            }

            public static Feature Create(AttributesCollection attributes,
                int index, IList<object> data, ShapeRecord shape)
            {
                // Already parsed values are wrapped in a ListRecord instead.
                return new Feature(attributes, index, new Dbf.ListRecord(attributes, index, data), shape);
            }

            public static Feature Create(IEnumerable<Dbf.Field> attributes,
                int index, IList<object> data, ShapeRecord shape)
            {
                return Feature.Create(new AttributesCollection(attributes),
                    index, data, shape);
            }

            public ShapeRecord Shape { get; set; }
            public object Coords => Shape.Coords;
            /// <summary>
            /// Setting null stores an empty shape record rather than a null Shape; other values are
            /// converted with ShapeRecord.FromGeometry.
            /// </summary>
            public mpnGeometry Geometry
            {
                get { return Shape.Geometry; }
                set
                {
                    if (value == null)
                        Shape = new NullShapeRecord(0);
                    else
                        Shape = ShapeRecord.FromGeometry(value);
                }
            }

            /// <summary>
            /// Taken from the last field, which in an AttributesCollection is the GeometryField
            /// named after a ShapeAttribute member.
            /// </summary>
            protected string ShapeAttributeName => fields[this.fields.Count - 1].Name;
            /// <summary>
            /// Reads or writes the shape in the form named by the trailing field: the record
            /// itself, its coordinates or its geometry.
            /// </summary>
            protected object ShapeAttributeValue
            {
                get
                {
                    switch (ShapeAttributeName)
                    {
                        case nameof(Shape):
                            return this.Shape;
                        case nameof(Coords):
                            return this.Coords;
                        case nameof(Geometry):
                            return this.Geometry;
                        default:
                            throw new NotImplementedException();
                    }
                }
                set
                {
                    switch (ShapeAttributeName)
                    {
                        case nameof(Shape):
                            // The Shape form refuses null and anything that is not a ShapeRecord.
                            if (value == null)
                                throw new ArgumentNullException(ShapeAttributeName);
                            if (!(value is ShapeRecord s))
                                throw new ArgumentException("Must be a shape record", ShapeAttributeName);
                            this.Shape = s;
                            break;
                        // A null geometry is allowed and turns into an empty shape record through
                        // the Geometry setter.
                        case nameof(Geometry):
                            if (value == null)
                                this.Geometry = null;
                            else
                            {
                                if (!(value is mpnGeometry g))
                                    throw new ArgumentException("Must be a geometry object", ShapeAttributeName);
                                this.Geometry = g;
                            }
                            break;
                        case nameof(Coords):
                            // Coordinates are derived from the shape and have no setter.
                            throw new InvalidOperationException($"{nameof(Coords)} cannot be set");
                        default:
                            throw new NotImplementedException();
                    }
                }
            }

            protected internal Feature(AttributesCollection attributes, int index,
                Dbf.Record record, ShapeRecord shape) : base(attributes, index)
            {
                this.Shape = shape;
                this.record = record;
                // The case option is copied from the attributes so name matching for the shape
                // field agrees with the collection's lookups.
                this.caseInsensitive = attributes.caseInsensitive;
            }

            public override object this[int index]
            {
                get
                {
                    // Only the last position is redirected; e.g. with 4 dbf fields plus the
                    // geometry field, index 4 returns the shape value and indexes 0 to 3 go to the
                    // record.
                    if (index == fields.Count - 1)
                        return ShapeAttributeValue;
                    return record[index];
                }
                set
                {
                    if (index == fields.Count - 1)
                        ShapeAttributeValue = value;
                    else record[index] = value;
                }
            }

            public override object this[string key]
            {
                get
                {
                    // The shape attribute name is checked first, so a dbf field with the same name
                    // is hidden behind the shape value.
                    if (string.Compare(key, ShapeAttributeName, caseInsensitive) == 0)
                        return ShapeAttributeValue;
                    return record[key];
                }
                set
                {
                    if (string.Compare(key, ShapeAttributeName, caseInsensitive) == 0)
                        ShapeAttributeValue = value;
                    else record[key] = value;
                }
            }

            /// <summary>
            /// The shape attribute always counts as found.
            /// </summary>
            public override bool TryGetValue(string key, out object value)
            {
                if (string.Compare(key, ShapeAttributeName, caseInsensitive) == 0)
                {
                    value = ShapeAttributeValue;
                    return true;
                }
                return record.TryGetValue(key, out value);
            }

            public override object TryGetValue(string key)
            {
                if (string.Compare(key, ShapeAttributeName, caseInsensitive) == 0)
                {
                    return ShapeAttributeValue;
                }
                return record.TryGetValue(key);
            }

            public override Dictionary<string, object> ToDictionary()
            {
                // The shape value is added last under its attribute name, replacing any entry with
                // that name from the record.
                var values = record.ToDictionary();
                values[ShapeAttributeName] = this.ShapeAttributeValue;
                return values;
            }

            public override IEnumerator<object> GetEnumerator()
            {
                // Takes only the dbf fields from the wrapped record and then the shape value, so
                // the count matches the fields collection.
                foreach (var item in record.Take(this.fields.Count - 1))
                    yield return item;
                yield return ShapeAttributeValue;
            }
        }
    }

    /// <summary>
    /// Axis-aligned extent stored as four doubles in the order MinX, MinY, MaxX, MaxY, both on read
    /// and on write.
    /// </summary>
    public class BoundingBox
    {
        public const int Length = sizeof(double) * 4;
        /// <summary>
        /// Inverted extremes mean the first Extend sets both ends: Empty extended with (3, 4) gives
        /// MinX = MaxX = 3 and MinY = MaxY = 4.
        /// </summary>
        public static BoundingBox Empty => new BoundingBox(
            double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);

        public static BoundingBox Read(Stream r)
        {
            return new BoundingBox(
                StreamUtils.ReadDouble(r),
                StreamUtils.ReadDouble(r),
                StreamUtils.ReadDouble(r),
                StreamUtils.ReadDouble(r)
            );
        }

        public static BoundingBox Read(byte[] data, int offset = 0)
        {
            return new BoundingBox(
                StreamUtils.ReadDouble(data, offset),
                StreamUtils.ReadDouble(data, offset + sizeof(double)),
                StreamUtils.ReadDouble(data, offset + sizeof(double) * 2),
                StreamUtils.ReadDouble(data, offset + sizeof(double) * 3)
            );
        }

        /// <summary>
        /// Returns Empty for a null or empty sequence; otherwise the first point seeds both corners
        /// and later points widen them.
        /// </summary>
        public static BoundingBox Compute(IEnumerable<(double X, double Y)> coords)
        {
            if (coords == null)
                return Empty;
            using (var e = coords.GetEnumerator())
            {
                if (!e.MoveNext())
                    return Empty;
                double minX, minY, maxX, maxY;
                minX = maxX = e.Current.X;
                minY = maxY = e.Current.Y;
                while (e.MoveNext())
                {
                    var (x, y) = e.Current;
                    // An else-if is enough because after seeding a value cannot be both below the
                    // minimum and above the maximum.
                    if (x < minX) minX = x;
                    else if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    else if (y > maxY) maxY = y;
                }
                return new BoundingBox(minX, minY, maxX, maxY);
            }
        }

        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }

        /// <summary>
        /// True only for the exact sentinel values of Empty; a box extended even once is no longer
        /// empty.
        /// </summary>
        public bool IsEmpty => (MinX == double.MaxValue &&
            MinY == double.MaxValue && MaxX == double.MinValue && MaxY == double.MinValue);

        public BoundingBox(double minX, double minY, double maxX, double maxY)
        {
            this.MinX = minX;
            this.MinY = minY;
            this.MaxX = maxX;
            this.MaxY = maxY;
        }

        public BoundingBox(mpnExtent extent)
            : this(extent.MinX, extent.MinY, extent.MaxX, extent.MaxY) { }

        public void Extend(double x, double y)
        {
            if (x < MinX) MinX = x;
            if (x > MaxX) MaxX = x;
            if (y < MinY) MinY = y;
            if (y > MaxY) MaxY = y;
        }

        public void Extend(mpnPoint pt)
        {
            Extend(pt.X, pt.Y);
        }

        /// <summary>
        /// Extending by both corners of the other box covers its whole area.
        /// </summary>
        public void Extend(BoundingBox other)
        {
            Extend(other.MinX, other.MinY);
            Extend(other.MaxX, other.MaxY);
        }

        public void Extend(mpnExtent extent)
        {
            Extend(extent.MinX, extent.MinY);
            Extend(extent.MaxX, extent.MaxY);
        }

        public void Extend((double x, double y) coords)
        {
            Extend(coords.x, coords.y);
        }

        public void Extend((double x1, double y1, double x2, double y2) coords)
        {
            Extend(coords.x1, coords.y1);
            Extend(coords.x2, coords.y2);
        }

        public void Write(Stream w)
        {
            StreamUtils.Write(w, MinX);
            StreamUtils.Write(w, MinY);
            StreamUtils.Write(w, MaxX);
            StreamUtils.Write(w, MaxY);
        }
    }

    /// <summary>
    /// One-dimensional extent of two doubles, Min then Max, with the same empty sentinel scheme as
    /// BoundingBox.
    /// </summary>
    public class Range
    {
        public const int Length = sizeof(double) * 2;
        /// <summary>
        /// Starts inverted so the first Extend sets both Min and Max to that value.
        /// </summary>
        public static Range Empty => new Range(double.MaxValue, double.MinValue);

        public static Range Read(Stream r)
        {
            return new Range(StreamUtils.ReadDouble(r), StreamUtils.ReadDouble(r));
        }

        public static Range Read(byte[] data, int offset = 0)
        {
            return new Range(StreamUtils.ReadDouble(data, offset),
                StreamUtils.ReadDouble(data, offset + sizeof(double)));
        }

        public double Min { get; set; }
        public double Max { get; set; }

        public bool IsEmpty => (Min == double.MaxValue && Max == double.MinValue);

        public Range(double min, double max)
        {
            this.Min = min;
            this.Max = max;
        }

        /// <summary>
        /// Both checks run, so a single value can set Min and Max on an empty range.
        /// </summary>
        public void Extend(double value)
        {
            if (value < Min) Min = value;
            if (value > Max) Max = value;
        }

        public void Extend(Range other)
        {
            Extend(other.Min);
            Extend(other.Max);
        }

        public void Write(Stream w)
        {
            StreamUtils.Write(w, Min);
            StreamUtils.Write(w, Max);
        }
    }
}
