using System;
using System.Text.RegularExpressions;

namespace IniParser.Model.Config
{
    /// <summary>
    /// Specifies a common interface for IniParser configurations.
    /// </summary>
    public interface IIniParserConfig : ICloneable
    {
        /// <summary>
        /// A Regex that represents a comment from the ini file.
        /// This Regex will be use to skip comments when parsing the ini file.
        /// In this way you could define custom comment formats
        /// </summary>
        Regex CommentRegex { get; set; }

        /// <summary>
        /// A Regex that represents a section name
        /// </summary>
        Regex SectionRegex { get; set; }

        /// <summary>
        /// Character that defines the start of a section
        /// </summary>
        char SectionStartChar { get; set; }

        /// <summary>
        /// Character that defines the end of a section
        /// </summary>
        char SectionEndChar { get; set; }

        /// <summary>
        /// It defines the comment begin char.
        /// </summary>
        char CommentChar { get; set; }

        /// <summary>
        /// Character that assign a value to a key (usually, '=')
        /// </summary>
        char KeyValueAssigmentChar { get; set; }

        /// <summary>
        /// If true, keys that do not belong to any section will be
        /// inserted into a section with empty name (i.e. "")
        /// </summary>
        bool AllowKeysWithoutSection { get; set; }

        /// <summary>
        /// If true, 2 different keys could have the same name if they 
        /// actually belongs to different sections. 
        /// </summary>
        bool AllowDuplicateKeys { get; set; }

        /// <summary>
        /// If true, a duplicate key, will silently replace the previous 
        /// value of this key, instead of throwing an exception
        /// </summary>
        bool OverrideDuplicateKeys { get; set; }

        /// <summary>
        /// If true, an exception will be thrown if the ini file structure
        /// does not meet the standard format 
        /// </summary>
        bool ThrowExceptionsOnError { get; set; }

        /// <summary>
        /// If true, 2 different sections could have the same name. Right now,
        /// duplicate sections are merged into one, which provides a behaviour suitable 
        /// for a .INI file. But it might be suited for more general files.
        /// </summary>
        bool AllowDuplicateSections { get; set; }

        /// <summary>
        /// If true, If a line does not meet the standard format of a valid
        /// .ini line, it will be silently ignored.
        /// </summary>
        bool SkipInvalidLines { get; set; }

        /// <summary>
        /// If true, the section's and key's name are named in lower-case
        /// </summary>
        bool SetNameToLower { get; set; }

        /// <summary>
        /// Returns a copy of the given object
        /// </summary>
        /// <returns></returns>
        IIniParserConfig Clone();
    }
}
