/*
 * Loads name/value user variables from an XML file that is validated against a schema in a Schema
 * folder beside the running assembly. Read checks the file name, builds a validating reader and
 * loads the whole document. It then walks the top-level nodes and, for each element, its child
 * elements, adding each child's name and value attributes to UserVariables. Every problem becomes
 * a record in the shared ErrorRecordStore rather than an exception. A structural problem stops the
 * walk, and variables added before it stay in the dictionary.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Vector.DaVinci.Framework.Common;
using Vector.DaVinci.Workflow.ErrorHandling;

namespace Vector.DaVinci.Vase
{
    public sealed class UserVariableXmlReader
    {
        /// <summary>
        /// Created once in the constructor and only ever added to. A second call to Read therefore
        /// accumulates variables and reports any name that repeats one from an earlier file.
        /// </summary>
        public Dictionary<string, string> UserVariables { get; private set; }



        /// <summary>
        /// Creating the dictionary here lets callers run ContainsKey on it even when Read is never
        /// called.
        /// </summary>
        public UserVariableXmlReader()
        {
            UserVariables = new Dictionary<string, string>();
        }



        public void Read(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                // No file defined by user
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.MissingFilename, new object[] { null }));
                return;
            }

            string userVariableXmlPathName;
            try
            {
                // Every path-resolution failure, whatever its cause, is reported as an invalid
                // file name and ends the read.
                userVariableXmlPathName = Path.GetFullPath(fileName);
            }
            catch (Exception)
            {
                // Invalid filename
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.InvalidFilename, null, fileName));
                return;
            }

            if (string.IsNullOrEmpty(userVariableXmlPathName) || !File.Exists(userVariableXmlPathName))
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.UserVariableXmlFileNotFound, null, fileName));
                return;
            }

            try
            {
                // The name as given is opened; a relative name resolves against the current
                // directory, as the full path checked above did.
                using (FileStream fs = File.OpenRead(fileName))
                {
                    // Resolves to the Schema subfolder of the folder holding the executing
                    // assembly, joined with the configured schema file name.
                    string xmlSchemaPath = string.Format("{0}\\Schema\\{1}", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), VaseSymbols.UserVariableSchemaFile);
                    
                    if (string.IsNullOrEmpty(xmlSchemaPath))
                    {
                        ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.XmlSchemaMissing, null, xmlSchemaPath));
                    }

                    // Document conformance requires a single root element, and schema validation
                    // is applied while the document is read.
                    XmlReaderSettings settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Document, ValidationType = ValidationType.Schema };
                    // The empty target namespace matches documents whose elements carry no
                    // namespace.
                    settings.Schemas.Add("", xmlSchemaPath);
                    // With a handler attached, schema errors and warnings are reported through
                    // ValidationHandler instead of throwing, so loading goes on after a validation
                    // problem.
                    settings.ValidationEventHandler += ValidationHandler;
 
                    using (XmlReader reader = XmlReader.Create(fs, settings))
                    {

                        // Loading the document pulls the whole file through the validating reader,
                        // so all validation events fire here, before the walk. Malformed XML
                        // throws and is caught at the end of Read.
                        XPathDocument xpathDoc = new XPathDocument(reader);
                        XPathNavigator nav = xpathDoc.CreateNavigator();

                        // Moves from the root to the first top-level node, which is the document
                        // element or a comment before it.
                        nav.MoveToFirstChild();
                        do
                        {
                            // In a do-while loop, continue jumps to the MoveToNext condition, so
                            // the comment is skipped and the walk goes on with its next sibling.
                            if (nav.NodeType == XPathNodeType.Comment)
                            {
                                continue;
                            }

                            // Any top-level node that is neither a comment nor an element ends the
                            // read with an error.
                            if (nav.NodeType != XPathNodeType.Element)
                            {
                                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.XmlSchemaNodeType, null, nav.NodeType.ToString()));
                                return;
                            }

                            // A group without child elements holds no variables.
                            if (!nav.MoveToFirstChild())
                            {
                                continue;
                            }

                            // Walks the children of the current top-level element. Each must be an
                            // element carrying a name and a non-empty value.
                            do
                            {
                                if (nav.NodeType == XPathNodeType.Comment)
                                {
                                    continue;
                                }

                                if (nav.NodeType != XPathNodeType.Element)
                                {
                                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.NodeTypeNotElement, null, nav.NodeType.ToString()));
                                    return;
                                }

                                // GetAttribute returns an empty string when the attribute is
                                // missing, so a missing name and an empty name are reported the
                                // same way.
                                string attributeName = nav.GetAttribute(VaseSymbols.UserVariableNameAttribute, "");
                                if (string.IsNullOrEmpty(attributeName))
                                {
                                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.NoUserVariableName, new object[] { null }));
                                    return;
                                }

                                string attributeValue = nav.GetAttribute(VaseSymbols.UserVariableValueAttribute, "");

                                // An empty value is rejected here, while an empty value given on
                                // the command line is still stored.
                                if (string.IsNullOrEmpty(attributeValue))
                                {
                                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.NoUserVariableValue, null, attributeName));
                                    return;
                                }

                                // Dictionary.Add would throw on a repeated name, so the name is
                                // checked first; the first repeat is reported and the read stops.
                                if (UserVariables.ContainsKey(attributeName))
                                {
                                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.UserVariableNameAlreadyUsed, null, attributeName));
                                    return;
                                }

                                UserVariables.Add(attributeName, attributeValue);
                            } while (nav.MoveToNext());
                            // Returns from the last child to its parent element, so the outer
                            // MoveToNext continues with that element's sibling.
                            nav.MoveToParent();
                        } while (nav.MoveToNext());
                        nav.MoveToParent();
                    }
                }
            }
            catch (Exception exception)
            {
                // Catches anything not handled above, such as malformed XML, a schema file that
                // cannot be loaded, or a read failure, and records its message.
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.UserVariableXml, null, exception.Message));
            }
        }


        /// <summary>
        /// Both severities are recorded through the same Error factory, with separate error ids for
        /// schema errors and schema warnings.
        /// </summary>
        static void ValidationHandler(object sender, ValidationEventArgs e)
        {
            switch (e.Severity)
            {
                case XmlSeverityType.Error:
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.XmlSchemaError, null, e.Message));
                    break;
                case XmlSeverityType.Warning:
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.XmlSchemaWarning, null, e.Message));
                    break;
            }
        }


    }
}
