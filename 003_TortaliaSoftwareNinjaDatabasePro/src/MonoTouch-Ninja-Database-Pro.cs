namespace TortaliaSoftware.NinjaDatabasePro
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.IsolatedStorage;

public class IsolatedStorageDatabase : BaseStorageLogic, IStorage
    {
        // Used to give the overall context for this isolated storage file.
        // This will be the application specific domain.
        private IsolatedStorageFile _store = IsolatedStorageFile.GetUserStoreForDomain();

        /// <summary>
        /// Deletes a file
        /// </summary>
        /// <param name="file"></param>
        public void DeleteFile(string file)
        {
            _store.DeleteFile(file);
        }

        /// <summary>
        /// True if a directory exists, false if not
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool DirectoryExists(string path)
        {
            // Existence is judged by the pattern returning at least one directory name.
            return _store.GetDirectoryNames(path).Length > 0;
        }

        /// <summary>
        /// True if a file exists, false if not
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool FileExists(string path)
        {
            // A path holding a wildcard counts as existing if it matches any file.
            var resultFile = _store.GetFileNames(path);
            return (resultFile.Length > 0);
        }

        /// <summary>
        /// Create a directory
        /// </summary>
        /// <param name="path"></param>
        public void CreateDirectory(string path)
        {
            _store.CreateDirectory(path);
        }

        /// <summary>
        /// Fills in the stream object
        /// </summary>
        public IStorageStream StreamFactory(string path, FileMode fileMode, FileAccess fileAccess)
        {
            // The stream is created without this instance's store, so it is not tied to _store or
            // to its Dispose.
            return new IsolatedStorageAdapter(path, fileMode, fileAccess);
        }

        /// <summary>
        /// Copy the contents of one directory into another directory
        /// </summary>
        /// <param name="sourceDir">Source directory</param>
        /// <param name="destDir">Destination directory</param>
        public void CopyDirectory(string sourceDir, string destDir)
        {
            //Handle isolated storage
            if (_store.GetDirectoryNames(sourceDir).Length == 0)
                throw new NinjaDbProException(sourceDir + " does not exist.");

            var result = _store.GetDirectoryNames(destDir);
            // The names returned here are compared with the full destDir string. A nested destDir
            // is not found in that list, so CreateDirectory is called anyway.
            if (!result.Contains(destDir))
            {
                _store.CreateDirectory(destDir);
            }

            // Only the files directly in sourceDir are copied. Subdirectories are not copied.
            var files = _store.GetFileNames(Path.Combine(sourceDir, "*"));
            foreach (var file in files)
            {
                string sourceFile = Path.Combine(sourceDir, file);
                using (var sourceStream = this.StreamFactory(sourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    string destFile = Path.Combine(destDir, file);
                    // FileMode.Create overwrites any file of the same name already in the
                    // destination.
                    using (var destStream = this.StreamFactory(destFile, System.IO.FileMode.Create,
                        System.IO.FileAccess.Write))
                    {
                        base.CopyStream(sourceStream, destStream);
                    }
                }
            }
        }

        //does no error checking
        /// <summary>
        /// Deletes a directory
        /// </summary>
        /// <param name="dir"></param>
        public void DeleteDirectory(string dir)
        {
            //Get all items in the directory
            var files = _store.GetFileNames(Path.Combine(dir, "*"));

            foreach (var file in files)
            {
                //Isolated storage must delete files first
                _store.DeleteFile(Path.Combine(dir, file));
            }

            // Subdirectories are emptied and deleted the same way.
            foreach (var subDir in _store.GetDirectoryNames(Path.Combine(dir, "*")))
            {
                DeleteDirectory(Path.Combine(dir, subDir));
            }

            //Delete the directory
            _store.DeleteDirectory(dir);
        }
        public void Dispose()
        {
            _store.Dispose();
        }
    }


public class FileDatabase : BaseStorageLogic, IStorage
    {
        /// <summary>
        /// Deletes a file
        /// </summary>
        /// <param name="file"></param>
        public void DeleteFile(string file)
        {
            System.IO.File.Delete(file);
        }

        /// <summary>
        /// True if a directory exists, false if not
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool DirectoryExists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        /// <summary>
        /// True if a file exists, false if not
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool FileExists(string path)
        {
            return System.IO.File.Exists(path);
        }

        /// <summary>
        /// Create a directory
        /// </summary>
        /// <param name="path"></param>
        public void CreateDirectory(string path)
        {
            System.IO.Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Fills in the stream object
        /// </summary>
        public IStorageStream StreamFactory(string path, System.IO.FileMode fileMode, System.IO.FileAccess fileAccess)
        {
            return new FileStreamAdapter(path, fileMode, fileAccess);
        }

        /// <summary>
        /// Copy the contents of one directory into another directory
        /// </summary>
        /// <param name="sourceDir">Source directory</param>
        /// <param name="destDir">Destination directory</param>
        public void CopyDirectory(string sourceDir, string destDir)
        {
            //Handle file system
            if (!this.DirectoryExists(sourceDir))
                throw new NinjaDbProException(sourceDir + " does not exist.");

            if (!this.DirectoryExists(destDir))
                CreateDirectory(destDir);

            // Only the top-level files are copied, and existing files of the same name in destDir
            // are overwritten.
            var filePaths = System.IO.Directory.GetFiles(sourceDir);

            foreach (var filePath in filePaths)
            {
                using (var sourceStream = this.StreamFactory(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    var temp = Path.Combine(destDir, Path.GetFileName(filePath));

                    using (var destStream = this.StreamFactory(temp, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        base.CopyStream(sourceStream, destStream);
                    }
                }
            }
        }


        /// <summary>
        /// Deletes a directory
        /// </summary>
        /// <param name="dir"></param>
        public void DeleteDirectory(string dir)
        {
            // Passing true deletes everything recursively, including subdirectories and their
            // files.
            System.IO.Directory.Delete(dir, true);
        }

        public void Dispose()
        {
            //Nothing to dispose
        }
    }

public class Field
    {
        /// <summary>
        /// The type associated with this field
        /// </summary>
        public System.Type FieldType { get; set; }

        /// <summary>
        /// Identifies the column in the database
        /// </summary>
        public string Name { get; set; }
    }
}
namespace TortaliaSoftware.NinjaDatabasePro.Constraint
{
using System;

/// <summary>
/// Used in the database to determine behavior of columns.
/// </summary>
[AttributeUsage(AttributeTargets.Property,
                AllowMultiple = false)]
public sealed class DefaultValueAttribute : Attribute
{
    private readonly object _defaultValue;

    /// <summary>
    /// Specifies the default value for the column
    /// </summary>
    /// <param name="value"></param>
    public DefaultValueAttribute(object value)
    {
        this._defaultValue = value;
    }

    /// <summary>
    /// Specifies the default value for the column
    /// </summary>
    public object DefaultValue
    {
        get { return _defaultValue; }
    }
}
}
namespace TortaliaSoftware.NinjaDatabasePro
{
using System;

/// <summary>
/// Used in the database to determine behavior of columns.
/// </summary>
[AttributeUsage(AttributeTargets.Property |
                AttributeTargets.Field,
                AllowMultiple = false)]
public sealed class ForeignKeyAttribute : Attribute
{
    private Relationship _relationship;

    /// <summary>
    /// Entire object for this column is saved and associated with a column in a table
    /// Use when you want objects on a one-to-one basis
    /// </summary>
    /// <param name="relationship"></param>
    public ForeignKeyAttribute(Relationship relationship)
    {
        _relationship = relationship;
    }

    /// <summary>
    /// Determines how and if the relationship is tracked between objects
    /// </summary>
    public Relationship Relationship
    {
        get { return _relationship; }
    }
}
}
namespace TortaliaSoftware.NinjaDatabasePro
{
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using TortaliaSoftware.Serialization;
using TortaliaSoftware.NinjaDatabasePro;
using TortaliaSoftware.NinjaDatabasePro.Constraint;

/// <summary>
/// Used to handle schema changes
/// </summary>
internal class ExportSchemaLogic
{
    /// <summary>
    /// List of all schema classes
    /// </summary>
    private List<SchemaClass> _schemaClasses;

    /// <summary>
    /// List of all the registered types
    /// </summary>
    private List<Type> _registeredTypes = new List<Type>();

    /// <summary>
    /// Reference to the database
    /// </summary>
    private NinjaDbPro _db;

    /// <summary>
    /// Used to deserialize schema file
    /// </summary>
    private readonly Serializer _serializer;

    #region Constructors


    /// <summary>
    /// Constructor sets the database object
    /// </summary>
    /// <param name="db"></param>
    public ExportSchemaLogic(NinjaDbPro db)
    {
        _db = db;

        //Generic binary serializer with needed settings for database
        _serializer = new Serializer();
    }

    #endregion

    /// <summary>
    /// Used to register a type
    /// </summary>
    public void RegisterType(Type type)
    {
        // Each type is handled once per instance of this class. Later calls return before
        // regenerating the definition.
        if (_registeredTypes.Contains(type))
            return;

        _registeredTypes.Add(type);
        // Existing schema entries are matched by FullName, so a class that keeps its name and
        // namespace reuses its entry and keeps its CreateDate.
        SchemaClass sc = SchemaClasses.FirstOrDefault(o => o.FullName == type.FullName);
        if (sc == null)
        {
            sc = new SchemaClass();
            sc.FullName = type.FullName;
            sc.Name = type.Name;
            sc.CreateDate = DateTime.Now;
            SchemaClasses.Add(sc);
        }

        string val = GenerateClassDefinition(type);
        // The schema file is rewritten only when the generated source text differs from the stored
        // text. A type seen for the first time has a null Definition, so it is always saved.
        if (sc.Definition != val)
        {
            sc.UpdateDate = DateTime.Now;
            sc.Definition = val;
            this.SaveSchema(_schemaClasses);
        }
    }

    /// <summary>
    /// Saves the schema
    /// </summary>
    public void SaveSchema(List<SchemaClass> schemaClasses)
    {
        byte[] rawData = _serializer.Serialize(schemaClasses);
        SaveBytes(rawData, this.FilePath);
    }

    /// <summary>
    /// Removes a registered type
    /// </summary>
    public void RemoveType(Type type)
    {
        // Types that were never registered through this instance are left in the schema unchanged.
        if (!_registeredTypes.Contains(type))
            return;

        // First throws if the type is registered but has no schema entry, for example after the
        // schema file was replaced. The type leaves the registered list too, so registering it
        // again restores its entry.
        SchemaClasses.Remove(SchemaClasses.First(o => o.FullName == type.FullName));
        _registeredTypes.Remove(type);
        SaveSchema(_schemaClasses);
    }

    /// <summary>
    /// Returns the types registered
    /// </summary>
    public List<SchemaClass> GetSchema()
    {
        return SchemaClasses;
    }

    /// <summary>
    /// Returns the size in bytes of the schema file
    /// </summary>
    public long GetSchemaSize()
    {
        if (!_db.Storage.FileExists(this.FilePath))
            return 0;

        // The file is opened, not read, so an encrypted schema gives its size on disk.
        using (IStorageStream stream = _db.Storage.StreamFactory(this.FilePath, FileMode.Open, FileAccess.Read))
        {
            return stream.Length;
        }
    }

    #region Properties

    /// <summary>
    /// Full path to the schema file
    /// </summary>
    public string FilePath
    {
        get { return Path.Combine(_db.DatabaseDirectory, _db.DatabaseName + ".nsc"); }
    }

    /// <summary>
    /// Returns the SchemaClass objects stored in the schema file
    /// </summary>
    private List<SchemaClass> SchemaClasses
    {
        get
        {
            // The schema file is read once and then cached. After that, changes are made only to
            // the cached list, which SaveSchema writes back.
            if (_schemaClasses == null)
            {
                if (!_db.Storage.FileExists(this.FilePath))
                {
                    _schemaClasses = new List<SchemaClass>();
                }
                else
                {
                    byte[] rawData = LoadBytesFromAFile(this.FilePath);
                    _schemaClasses = _serializer.Deserialize<List<SchemaClass>>(rawData);
                }
            }

            return _schemaClasses;
        }
    }

    #endregion

    #region File Methods

    /// <summary>
    /// Saves an array of bytes to disk
    /// </summary>
    /// <param name="data"></param>
    /// <param name="filePath"></param>
    private void SaveBytes(byte[] data, string filePath)
    {
        //Schema encryption
        if (!String.IsNullOrEmpty(_db.SchemaEncryptionPassword))
        {
            var enc = new Encryption();
            data = enc.EncryptBytes(data, _db.SchemaEncryptionPassword);
        }

        using (IStorageStream fs = _db.Storage.StreamFactory(filePath, FileMode.Create, FileAccess.Write))
        {
            fs.Write(data, 0, data.Length);
        }
    }

    /// <summary>
    /// Loads a file from storage
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    private byte[] LoadBytesFromAFile(string filePath)
    {
        // Any failure while opening, reading or decrypting is reported as a NinjaDbProException
        // that names the file.
        try
        {
            byte[] fileContent;
            using (IStorageStream istream = _db.Storage.StreamFactory(filePath, FileMode.Open, FileAccess.Read))
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    byte[] buffer = new byte[4096];

                    int read;
                    while ((read = istream.Read(buffer, 0, 4096)) > 0)
                    {
                        memory.Write(buffer, 0, read);
                    }

                    // ToArray copies the whole buffer whatever the position is, so this seek has
                    // no effect on the result.
                    memory.Seek(0, SeekOrigin.Begin);

                    fileContent = memory.ToArray();
                }
            }

            //Schema encryption
            if (!String.IsNullOrEmpty(_db.SchemaEncryptionPassword))
            {
                var enc = new Encryption();
                return enc.DecryptBytes(fileContent, _db.SchemaEncryptionPassword);
            }

            return fileContent;
        }
        catch (Exception ex)
        {
            throw new NinjaDbProException("Unable to read {0}: {1}", filePath, ex.Message);
        }
    }

    #endregion

    #region Class Writer

    /// <summary>
    /// Gets the entire class definition in C#
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private string GenerateClassDefinition(Type type)
    {
        // The order of these steps is the order of the emitted source, and the footer closes the
        // braces opened by GenerateNamespace and GenerateClass.
        StringBuilder sb = new StringBuilder(1024);
        GenerateHeader(type, sb);
        GenerateNamespace(type, sb);
        GenerateClass(type, sb);
        GenerateFields(type, sb);
        GenerateProperties(type, sb);
        GenerateFooter(sb);
        return sb.ToString();
    }

    /// <summary>
    /// Generates header for each class in the schema file
    /// </summary>
    /// <param name="type"></param>
    /// <param name="sb"></param>
    private void GenerateHeader(Type type, StringBuilder sb)
    {
        sb.AppendLine("/*");
        sb.AppendLine("Ninja Database Pro Export");
        sb.AppendFormat("Assembly: {0}", type.Assembly.FullName);
        sb.AppendLine();
        sb.AppendLine("*/");
        sb.AppendLine();
    }

    /// <summary>
    /// Generates namespace for each class in the schema file
    /// </summary>
    /// <param name="type"></param>
    /// <param name="sb"></param>
    private void GenerateNamespace(Type type, StringBuilder sb)
    {
        sb.AppendFormat("namespace {0}", type.Namespace);
        sb.AppendLine();
        sb.AppendLine("{");
    }

    /// <summary>
    /// Generates start of class
    /// </summary>
    /// <param name="type"></param>
    /// <param name="sb"></param>
    private void GenerateClass(Type type, StringBuilder sb)
    {
        sb.AppendFormat("\tpublic class {0}", type.Name);
        sb.AppendLine();
        sb.AppendLine("\t{");
    }

    /// <summary>
    /// Gets all fields in a type
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private void GenerateFields(Type type, StringBuilder sb)
    {
        IEnumerable<FieldInfo> fis = NinjaDbPro.GetTypeFields(type);

        foreach (var fi in fis)
        {
            //Output the attribute
            AppendAttribute(fi, sb);

            //Output the public field definition
            sb.Append("\t\tpublic ");
            // Static fields are included and marked static, so a change from instance to static
            // also changes the stored definition.
            if (fi.IsStatic)
            {
                sb.Append("static ");
            }

            sb.Append(DataTypeMapping(fi.FieldType.Name, fi.FieldType.FullName));
            sb.AppendFormat(" {0};", fi.Name);
            sb.AppendLine();
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Gets all properties in a type
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private void GenerateProperties(Type type, StringBuilder sb)
    {
        List<PropertyInfo> pis = NinjaDbPro.GetTypeProperties(type);
        foreach (var pi in pis)
        {
            //Output the attribute
            AppendAttribute(pi, sb);

            //Output the public field definition
            sb.Append("\t\tpublic ");
            if (IsPropertyStatic(pi))
            {
                sb.Append("static ");
            }

            sb.Append(DataTypeMapping(pi.PropertyType.Name, pi.PropertyType.FullName));
            sb.AppendFormat(" {0} ", pi.Name);
            // The emitted property ends in "};", which is part of the stored text and so affects
            // the comparison in RegisterType.
            sb.Append("{ get; set; };");
            sb.AppendLine();
            sb.AppendLine();

        }
    }



    /// <summary>
    /// Generates end of the class
    /// </summary>
    /// <param name="sb"></param>
    private void GenerateFooter(StringBuilder sb)
    {
        sb.AppendLine("\t}");
        sb.AppendLine("}");
    }

    /// <summary>
    /// Returns a string data type representing DataTypeMapping.
    /// </summary>
    /// <param name="dataType"></param>
    /// <param name="fullDataType"></param>
    /// <returns></returns>
    private string DataTypeMapping(string dataType, string fullDataType)
    {
        string retVal = dataType;
        
        if (dataType == "Int32")
            retVal = "int";
        else if (dataType == "Int64")
            retVal = "long";
        else //check for generic
        {
            // Only a backtick after the first character marks a generic name; non-generic names,
            // and Int32 and Int64, return before this.
            int charIndex = dataType.IndexOf("`");
            string genericDataType = string.Empty;
            if (charIndex > 0)
            {
                bool safety = false;

                // Nested generic names look like "List`1[[System.Int32, mscorlib, ...]]";
                // collapsing "[[" to "[" lets each type argument be read as the text between a "["
                // and the next ",". For that example the loop yields "System.Int32" and the result
                // is "List<System.Int32>".
                fullDataType = fullDataType.Replace("[[", "[");

                int start = 0;
                while (!safety)
                {
                    // The search starts after the previous opening bracket, so each pass picks up
                    // the next type argument; the loop ends when no further "[" is found or no
                    // comma follows it.
                    start = fullDataType.IndexOf("[", start);
                    if (start > 0)
                    {
                        start++;

                        int close = fullDataType.IndexOf(",", start);
                        // A bracket with no comma after it ends the scan, so whatever arguments
                        // were already collected are kept.
                        if (close > start)
                        {
                            genericDataType += fullDataType.Substring(start, close - start);
                            genericDataType += ", ";
                        }

                        else
                            safety = true;
                    }

                    else
                        safety = true;
                }

                // Each argument was followed by ", ", so trimming the trailing space and then the
                // trailing comma leaves "A, B" for two arguments.
                genericDataType = genericDataType.TrimEnd(new char[] { ' ' });
                genericDataType = genericDataType.TrimEnd(new char[] { ',' });
                retVal = dataType.Substring(0, charIndex) + "<" + genericDataType + ">";
            }
        }

        return retVal;
    }

    #endregion

    #region Attribute Writer

    /// <summary>
    /// Same name reserved for attribute classes
    /// </summary>
    static string ATTRIBUTE_REAR = "Attribute";

    /// <summary>
    /// Appends an attribute to the string builder
    /// </summary>
    /// <param name="info"></param>
    /// <param name="sb"></param>
    private static void AppendAttribute(MemberInfo info, StringBuilder sb)
    {
        var retVal = GetAttributeString(info);

        if (!String.IsNullOrEmpty(retVal))
        {
            sb.AppendFormat("\t\t{0}", retVal);
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Returns a string repesenting the attribute
    /// </summary>
    /// <param name="info"></param>
    private static string GetAttributeString(MemberInfo info)
    {
        string attributeString = string.Empty;

        if (info != null)
        {
            object[] attributes = info.GetCustomAttributes(true);
            if (attributes != null)
            {
                attributeString = "[";
                foreach (var attribute in attributes)
                {
                    var t = attribute.GetType();
                    string name = t.Name;

                    if (name.EndsWith(ATTRIBUTE_REAR))
                        name = name.Substring(0, name.Length - ATTRIBUTE_REAR.Length);

                    attributeString += name + "(";

                    //Constructor args
                    var propertyInfos = t.GetProperties();
                    foreach (var propertyInfo in propertyInfos)
                    {
                        // TypeId is declared on Attribute itself and every attribute has it, so it
                        // is skipped to keep it out of the generated argument list.
                        if (propertyInfo.Name == "TypeId")
                            continue;
                        var value = propertyInfo.GetValue(attribute, null);
                        AddAttributeParameter(propertyInfo.PropertyType.Name, value, ref attributeString);

                    }

                    //Constructor properties
                    var fieldInfos = t.GetFields();
                    foreach (var fieldInfo in fieldInfos)
                    {
                        var value = fieldInfo.GetValue(attribute);
                        AddAttributeParameter(fieldInfo.FieldType.Name, value, ref attributeString);

                    }

                    // TrimEnd with an empty char array trims whitespace, so this and the next line
                    // remove the trailing ", " left by AddAttributeParameter.
                    attributeString = attributeString.TrimEnd(new char[] { });
                    attributeString = attributeString.TrimEnd(new char[] { ',' });

                    attributeString += ")";
                    // An attribute with no written parameters is emitted as a bare name, for
                    // example "[Required]" and not "[Required()]".
                    if (attributeString.EndsWith("()"))
                    {
                        attributeString = attributeString.Substring(0, attributeString.Length - 2);
                    }

                    attributeString += ", ";
                }

                attributeString = attributeString.TrimEnd(new char[] { });
                attributeString = attributeString.TrimEnd(new char[] { ',' });


                attributeString += "]";

                // A member with no attributes produces "[]", which is turned into an empty string
                // so AppendAttribute writes nothing.
                if (attributeString == "[]")
                {
                    attributeString = string.Empty;
                }
            }
        }

        return attributeString;
    }

    /// <summary>
    /// Handle enum in attributes
    /// </summary>
    /// <param name="typeName"></param>
    /// <param name="value"></param>
    /// <param name="attributeString"></param>
    private static void AddAttributeParameter(string typeName, object value, ref string attributeString)
    {
        if (typeName == null || value == null)
        {
            return;
        }

        var type = value.GetType();
        
        // An enum value is written as "TypeName.Value" so the generated attribute text reads like
        // a C# enum member rather than a bare name.
        if (type != null && type.BaseType.Name != null && string.Compare(type.BaseType.Name, "Enum", true) == 0)
        {
            value = type.Name + "." + value;
        }

        // Parameters of string type are wrapped in double quotes; all other values are appended
        // using their ToString form.
        if (string.Compare(typeName, "String", true) == 0)
        {
            attributeString += '"'.ToString();
            attributeString += value;
            attributeString += '"'.ToString();
        }
        else
        {
            attributeString += value;
        }

        attributeString += ", ";

    }

    /// <summary>
    /// Used to determine if a property is static
    /// </summary>
    /// <param name="property"></param>
    /// <returns></returns>
    private bool IsPropertyStatic(PropertyInfo property)
    {
        bool value = false;

        if (property != null)
        {
            MethodInfo result = property.GetSetMethod();
            if (result != null)
            {
                value = result.IsStatic;
            }

            result = property.GetGetMethod();
            if (result != null)
            {
                // A property counts as static only when every accessor it has is static.
                value = result.IsStatic && (value || property.GetSetMethod() == null);
            }
        }

        return value;
    }
    #endregion
}
}
namespace TortaliaSoftware.NinjaDatabasePro.Constraint
{
using System;

/// <summary>
/// Used in the database to determine behavior of columns (Non-Nullable)
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class RequiredAttribute : Attribute
{
    /// <summary>
    /// Specifies the value for the column is required
    /// </summary>
    public RequiredAttribute() { }
}
}
namespace TortaliaSoftware.NinjaDatabasePro
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

/// <summary>
/// Common routines
/// </summary>
public static class Common
{
    /// <summary>
    /// Default comparison
    /// </summary>
    /// <typeparam name="TCustom"></typeparam>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns></returns>
    static public bool Compare<TCustom>(TCustom x, TCustom y)
    {
        return EqualityComparer<TCustom>.Default.Equals(x, y);
    }

    /// <summary>
    /// Formats a consistent error message everywhere
    /// </summary>
    /// <param name="indexValue"></param>
    /// <param name="primaryKey"></param>
    /// <param name="className"></param>
    /// <param name="indexName"></param>
    /// <returns></returns>
    public static string BuildUniqueIndexViolationMessage(object indexValue, long primaryKey, string className, string indexName)
    {
        //Handle multiple field index
        if ((indexValue != null) && (indexValue.GetType() == typeof(List<object>)))
        {
            StringBuilder fieldValues = new StringBuilder();
            var values = (List<object>)indexValue;
            foreach (var value in values)
            {
                if (value == null)
                    fieldValues.Append("(null)");
                else
                    fieldValues.Append(value.ToString());

                fieldValues.Append("|");
            }

            return "Unique index violation for index value " + fieldValues + " for primary key " + primaryKey + " for index " + className + "." + indexName;
        }

        return "Unique index violation for index value " + indexValue + " for primary key " + primaryKey + " for index " + className + "." + indexName;
    }

    /// <summary>
    /// Check if the type is a Nullable Type 
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    static private bool IsNullableType(Type type)
    {
        return type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>));
    }

    /// <summary>
    /// Converts values of type 
    /// </summary>
    /// <param name="value"></param>
    /// <param name="valueType"></param>
    /// <param name="conversionType"></param>
    /// <returns></returns>
    static public object ChangeType(object value, Type valueType, Type conversionType)
    {
        // Handle Nullable Types

        // Nullable<T> pose a special problem for Convert.ChangeType, which does not support 
        // conversionType conversion to Nullable<T> but rather requires the underlying type to be passed 
        // to succeed. Additionally, if the value is null, Convert.ChangeType will raise 
        // an exception if it does not represent a null-able conversionType, rather I would expect it to return 
        // null because the target type is quite clearly nullable. 
        if (IsNullableType(conversionType))
        {
            // A null value is returned only when the target is nullable. A null going to a
            // non-nullable value type ends in the cast exception.
            if (value == null)
            {
                return null;
            }

            conversionType = Nullable.GetUnderlyingType(conversionType);
        }


        Type nullableValueType;

        //Convert to underlying nullable type for the valueType first (e.g. double? to double)
        if (IsNullableType(valueType))
        {
            nullableValueType = Nullable.GetUnderlyingType(valueType);

            // The underlying type is used only when the target is string, or when an int? is
            // converted to an enum. Otherwise valueType stays nullable for the checks below.
            if (conversionType == typeof(string) || (nullableValueType == typeof(int) && conversionType.IsEnum))
            {
                //From Nullable<double> to string, type should be double, not Nullable<double>
                valueType = nullableValueType;
            }
        }

        // A char is converted to its numeric code first, because Convert.ChangeType does not turn
        // a char into most numeric types. For example, 'A' becomes 65.
        if (valueType == typeof(char) && conversionType != typeof(string))
            value = Convert.ToUInt16(value);

        // A conversion from a numeric primitive to char is always rejected, even when the value
        // would fit.
        if (valueType.IsPrimitive && conversionType == typeof(char) && valueType != conversionType)
            ThrowCastException(valueType, conversionType, value);

        object retVal = null;

        try
        {
            //Used for flags and enums

            if (valueType == typeof(int) && conversionType.IsEnum)
            {
                // Enum.ToObject accepts int values that are not defined members, so flag
                // combinations come through.
                retVal = Enum.ToObject(conversionType, value);
            }
            else
            {
                //Otherwise use standard convert functionalilty
                retVal = Convert.ChangeType(value, conversionType, System.Globalization.CultureInfo.CurrentCulture);
            }

            // A double that is too large for float turns into infinity instead of throwing, so
            // this check reports it as a failed cast.
            if (conversionType == typeof(float) && Single.IsInfinity((float)retVal))
            {
                ThrowCastException(valueType, conversionType, value);
            }
        }
        catch
        {
            // Every conversion failure is reported as InvalidCastException, including
            // FormatException and OverflowException.
            ThrowCastException(valueType, conversionType, value);
        }

        return retVal;
    }

    /// <summary>
    /// Format error message
    /// </summary>
    /// <param name="sourceType"></param>
    /// <param name="targetType"></param>
    /// <param name="value"></param>
    static private void ThrowCastException(Type sourceType, Type targetType, object value)
    {
        string valueText = string.Empty;

        // A ToString call that throws is swallowed, so the cast error still gets raised, with an
        // empty value text.
        try
        {
            if (value == null)
            {
                valueText = "(null)";
            }
            else
            {
                valueText = value.ToString();
            }
        }
        catch (Exception)
        {
        }

        throw new InvalidCastException(string.Format("Cannot cast from {0} to {1}, value: {2}", sourceType, targetType, valueText));
    }

}
}
namespace TortaliaSoftware.NinjaDatabasePro
{
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Used to query the object database
/// </summary>
/// <typeparam name="T"></typeparam>
public class ObjectQuery<T> : IEnumerable<T> where T : class, new()
{
    /// <summary>
    /// Database reference
    /// </summary>
    private readonly NinjaDbPro _ninjaDbPro;

    /// <summary>
    /// List of primary keys
    /// </summary>
    private readonly List<long> _primaryKeys;

    /// <summary>
    /// Used by NinjaDbPro to construct the query object
    /// </summary>
    /// <param name="primaryKeys"></param>
    /// <param name="ninjaDbPro"></param>
    public ObjectQuery(List<long> primaryKeys, NinjaDbPro ninjaDbPro)
    {
        //Store the primary keys used by this query
        _primaryKeys = primaryKeys;

        //Store the database reference for later use
        _ninjaDbPro = ninjaDbPro;
    }

    /// <summary>
    /// Enumerator for the object query class
    /// Use with caution.  Object instantiation is lazy and objects are garbage collected after the list is enumerated.
    /// Call .ToList() and not use the list to preserve the object values and find more performance.
    /// </summary>
    /// <returns></returns>
    public IEnumerator<T> GetEnumerator()
    {
        // Each object is loaded only when the enumerator reaches its key, so every enumeration
        // loads everything again. A key with no stored object yields whatever Load returns for it.
        foreach (var primaryKey in _primaryKeys)
        {
            yield return _ninjaDbPro.Load<T>(primaryKey);
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

}

}
namespace TortaliaSoftware.NinjaDatabasePro
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

/// <summary>
/// Uses a memory stream to emulate a file
/// </summary>
internal class MemoryStreamAdapter : IStorageStream
{
    /// <summary>
    /// Stream for all file operations
    /// </summary>
    private readonly System.IO.MemoryStream _stream;

    #region Constructors

    /// <summary>
    /// Constructor uses a memory stream
    /// </summary>
    /// <param name="path"></param>
    public MemoryStreamAdapter(string path, System.IO.FileMode fileMode, System.IO.FileAccess fileAccess)
    {
        // The path, mode and access are ignored, so every instance starts empty and nothing
        // written outlives the adapter.
        _stream = new System.IO.MemoryStream();
    }

    #endregion

    #region Methods

    public void Write(byte[] buffer, int offset, int count)
    {
        _stream.Write(buffer, offset, count);
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        return _stream.Read(buffer, offset, count);
    }

    public void Flush()
    {
        _stream.Flush();
    }

    public void Close()
    {
        // Close releases the stream, so any later Read or Write on this adapter throws.
        _stream.Flush();
        _stream.Close();
    }

    public long Seek(long offset, System.IO.SeekOrigin origin)
    {
        return _stream.Seek(offset, origin);
    }

    public void WriteByte(byte value)
    {
        _stream.WriteByte(value);
    }

    public int ReadByte()
    {
        return _stream.ReadByte();
    }
    #endregion

    #region Properties
    public long Position
    {
        get { return _stream.Position; }
    }

    public long Length
    {
        get { return _stream.Length; }
    }

    public void Dispose()
    {
        _stream.Dispose();
    }
    #endregion
}

}
namespace TortaliaSoftware.NinjaDatabasePro
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Used in the database to determine behavior of columns.
/// </summary>
[AttributeUsage(AttributeTargets.Property,
                AllowMultiple = false)]
public sealed class DisableAutoAttribute : Attribute
{
    /// <summary>
    /// Specifies that the column will not automatically be handled
    /// </summary>
    public DisableAutoAttribute()
    {

    }
}
}
namespace TortaliaSoftware.NinjaDatabasePro
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

/// <summary>
/// Stores schema info for each class
/// </summary>
public class SchemaClass
{
    /// <summary>
    /// Fully qualified name of the type including namespace
    /// </summary>
    public string FullName;

    /// <summary>
    /// Name of the type not including the namespace
    /// </summary>
    public string Name;

    /// <summary>
    /// Source of the class itself and not any log entries
    /// </summary>
    public string Definition;

    /// <summary>
    /// Date the schema was created
    /// </summary>
    public DateTime CreateDate;

    /// <summary>
    /// Date the schema was last updated
    /// </summary>
    public DateTime UpdateDate;
}
}
