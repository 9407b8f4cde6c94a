/*
 * Implements the tools an automated designer session can call. They read, write and list files
 * inside the project folder, list the project's diagrams, return function definitions for diagram
 * code, create, run and delete diagrams, and replace a block selector. Every tool copies its
 * string arguments from the session's ToolArguments in its constructor, and Initialize then sets
 * CanExecute (from a settings switch for most tools) and the expander text. The work is done in
 * ExecuteThreadProcessed, which reports through ExecuteResult, ExecuteResultMessage and
 * IsExecuteError and clears ExecuteThread in a finally block. Calls into App.MainModel that must
 * run on the UI thread go through the WPF Dispatcher.
 */
using DiagramDesigner.Models;
using System;
using System.Collections.Generic;

namespace DiagramDesigner.ViewModels
{
    /// <summary>
    /// Reads one file from the project folder and returns its content as text, with special
    /// handling for diagram, binary and Office files.
    /// </summary>
    class AutoDesignerTool_read_file : AutoDesignerToolBase
    {
        /// <summary>
        /// Path relative to the project folder, as given in the tool call; empty means the project
        /// folder itself.
        /// </summary>
        public string path 
        { 
            get;
            set;
        } = "";
        /// <summary>
        /// Leaves path at its empty default and only runs Initialize, so the expander shows an
        /// empty path.
        /// </summary>
        public AutoDesignerTool_read_file(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }
        public AutoDesignerTool_read_file(AutoDesigner.MessageSessionData data)
        {
            SessionData = data;
            // A missing "path" argument becomes an empty string rather than null, so later string
            // operations do not need null checks.
            path = data.ToolArguments.TryGetValue("path", out var path_value) ? path_value : "";
            Initialize();
        }
        /// <summary>
        /// Must run after the arguments are assigned, because the expander message embeds their
        /// current values.
        /// </summary>
        private void Initialize()
        {
            // Whether the tool may run is taken from the user's settings at construction time, not
            // at execution time.
            CanExecute = Infrastructure.Settings.Instance.AutoDesignerAccessReadFile;
            AfterExecuteSendMessage = true;
            ExpanderTitle = "Чтение файла";
            ExpanderMessage = "Входные данные:" + Environment.NewLine;
            ExpanderMessage += "path: " + path + Environment.NewLine;
        }
        /// <summary>
        /// Combines relativePath with the project folder, normalizes it and rejects results outside
        /// that folder. Example: with base C:\proj, "sub\a.txt" gives C:\proj\sub\a.txt and passes,
        /// while "..\x.txt" normalizes to C:\x.txt and throws. An empty project directory falls
        /// back to the current directory.
        /// </summary>
        private static string ResolveProjectPath(string relativePath)
        {
            string baseDir = App.MainModel.Project.ProjectFile.DirectoryName;
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string baseTrimmed = baseFull.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, relativePath));
            // The base itself is accepted, and otherwise the path must start with base plus a
            // separator, so a sibling such as C:\proj2\a.txt does not pass merely because it
            // starts with C:\proj. Comparison ignores case.
            if (!fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar).Equals(baseTrimmed, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(baseTrimmed + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Путь находится за пределами папки проекта: " + relativePath);
            return fullPath;
        }
        /// <summary>
        /// Dispatches on the file extension; the first matching branch sets the result and returns,
        /// and any exception, including the project-folder check, becomes an error result.
        /// </summary>
        public override void ExecuteThreadProcessed()
        {
            try
            {
                string pathFile = ResolveProjectPath(path);

                // ToLower makes the extension match case-insensitive, so ".PROCESS" takes this
                // branch too.
                if (System.IO.Path.GetExtension(pathFile).ToLower() == ".process")
                {
                    string text = AutoDesigner.AutoDesignerHelpers.GetPSCodeDiagram(pathFile);
                    // The helper's "Empty" reply is treated as a sentinel meaning no stored code,
                    // in which case the code is generated from the diagram file instead.
                    if (text == "Empty") text = AutoDesigner.AutoDesignerHelpers.GeneratePSCodeDiagram(pathFile);
                    // An empty generated result is reported as "Empty" so the caller never
                    // receives an empty string for a diagram.
                    if (text.IsEmpty()) text = "Empty";
                    ExecuteResult = text;
                    ExecuteResultMessage = "Чтение диаграммы выполнено";
                    // Helpers signal failure with an "ERROR:" prefix instead of throwing; the text
                    // is copied into the message so the failure is visible, but IsExecuteError
                    // stays false.
                    if (text.StartsWith("ERROR:"))
                    {
                        ExecuteResultMessage = text;
                    }
                    return;
                }
                // Files with this extension are not read at all; only a fixed notice is returned.
                if (System.IO.Path.GetExtension(pathFile).ToLower() == ".robot")
                {
                    ExecuteResult =  "Это бинарный файл";
                    ExecuteResultMessage = "Чтение диаграммы выполнено";
                    return;
                }
                // Spreadsheet and document files are converted to text by helpers, using the same
                // "ERROR:" prefix convention as diagrams.
                if (System.IO.Path.GetExtension(pathFile).ToLower() == ".xlsx")
                {
                    string text = AutoDesigner.AutoDesignerHelpers.GetXlsxData(pathFile);
                    ExecuteResult = text;
                    ExecuteResultMessage = "Чтение файла выполнено";
                    if (text.StartsWith("ERROR:"))
                    {
                        ExecuteResultMessage = text;
                    }
                    return;
                }
                if (System.IO.Path.GetExtension(pathFile).ToLower() == ".docx")
                {
                    string text = AutoDesigner.AutoDesignerHelpers.GetDocxData(pathFile);
                    ExecuteResult = text;
                    ExecuteResultMessage = "Чтение файла выполнено";
                    if (text.StartsWith("ERROR:"))
                    {
                        ExecuteResultMessage = text;
                    }
                    return;
                }

                // Any other extension is read as UTF-8 text; the whole content also becomes the
                // displayed message.
                ExecuteResult = System.IO.File.ReadAllText(pathFile, System.Text.Encoding.UTF8);
                ExecuteResultMessage = ExecuteResult;
            }
            catch (Exception exc)
            {
                // The exception text becomes the result, so the caller sees the reason, for
                // example an access rejection from ResolveProjectPath.
                ExecuteResult = exc.Message;
                IsExecuteError = true;
            }
            finally
            {
                // Cleared on every exit path, including the early returns above.
                ExecuteThread = null;
            }
        }
    }
    /// <summary>
    /// Writes the given text to a file inside the project folder, refusing diagram files.
    /// </summary>
    class AutoDesignerTool_write_to_file : AutoDesignerToolBase
    {
        public string path
        {
            get;
            set;
        } = "";
        /// <summary>
        /// Text written verbatim to the file; a missing argument writes an empty file.
        /// </summary>
        public string content
        {
            get;
            set;
        } = "";
        public AutoDesignerTool_write_to_file(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }
        public AutoDesignerTool_write_to_file(AutoDesigner.MessageSessionData data)
        {
            SessionData = data;
            path = data.ToolArguments.TryGetValue("path", out var path_value) ? path_value : "";
            content = data.ToolArguments.TryGetValue("content", out var content_value) ? content_value : "";
            Initialize();
        }
        private void Initialize()
        {
            CanExecute = Infrastructure.Settings.Instance.AutoDesignerAccessWriteFile;
            AfterExecuteSendMessage = true;
            ExpanderTitle = "Запись в файл";
            ExpanderMessage = "Входные данные:" + Environment.NewLine;
            ExpanderMessage += "path: " + path + Environment.NewLine;
            ExpanderMessage += "content: " + content + Environment.NewLine;
        }
        /// <summary>
        /// Same project-folder check as in the read tool; paths that leave the folder throw before
        /// any write happens.
        /// </summary>
        private static string ResolveProjectPath(string relativePath)
        {
            string baseDir = App.MainModel.Project.ProjectFile.DirectoryName;
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string baseTrimmed = baseFull.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, relativePath));
            if (!fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar).Equals(baseTrimmed, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(baseTrimmed + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Путь находится за пределами папки проекта: " + relativePath);
            return fullPath;
        }
        public override void ExecuteThreadProcessed()
        {
            try
            {
                string pathFile = ResolveProjectPath(path);

                // Diagram files must be produced by the diagram-creation tool, so writing one is
                // refused without touching the disk and without setting IsExecuteError.
                if (System.IO.Path.GetExtension(pathFile).ToLower() == ".process")
                {
                    ExecuteResult = "Для создания файла диаграммы используйте инструмент create_diagram";
                    ExecuteResultMessage = "Запись в файл не выполнена";
                    return;
                }

                // Creates the file or overwrites it entirely; a missing parent directory is not
                // created here, so the write throws and the catch reports it as an error.
                System.IO.File.WriteAllText(pathFile, content, System.Text.Encoding.UTF8);
                ExecuteResult = "Файл создан";
                ExecuteResultMessage = ExecuteResult;
            }
            catch (Exception exc)
            {
                ExecuteResult = exc.Message;
                IsExecuteError = true;
            }
            finally
            {
                ExecuteThread = null;
            }
        }
    }
    /// <summary>
    /// Lists files of a project subfolder as a tab-separated table, optionally including
    /// subfolders.
    /// </summary>
    class AutoDesignerTool_list_files : AutoDesignerToolBase
    {
        public string path
        {
            get;
            set;
        } = "";
        /// <summary>
        /// Kept as a string from the tool call and converted only when the listing runs.
        /// </summary>
        public string recursive
        {
            get;
            set;
        } = "";
        public AutoDesignerTool_list_files(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }
        public AutoDesignerTool_list_files(AutoDesigner.MessageSessionData data)
        {
            SessionData = data;
            path = data.ToolArguments.TryGetValue("path", out var path_value) ? path_value : "";
            recursive = data.ToolArguments.TryGetValue("recursive", out var recursive_value) ? recursive_value : "";
            Initialize();
        }
        private void Initialize()
        {
            CanExecute = Infrastructure.Settings.Instance.AutoDesignerAccessListFiles;
            AfterExecuteSendMessage = true;
            ExpanderTitle = "Получение списка файлов";
            ExpanderMessage = "Входные данные:" + Environment.NewLine;
            ExpanderMessage += "path: " + path + Environment.NewLine;
            ExpanderMessage += "recursive: " + recursive + Environment.NewLine;
        }
        private static string ResolveProjectPath(string relativePath)
        {
            string baseDir = App.MainModel.Project.ProjectFile.DirectoryName;
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string baseTrimmed = baseFull.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, relativePath));
            if (!fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar).Equals(baseTrimmed, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(baseTrimmed + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Путь находится за пределами папки проекта: " + relativePath);
            return fullPath;
        }
        public override void ExecuteThreadProcessed()
        {
            try
            {
                // The listed directory must be the project folder or lie inside it.
                string pathFile = ResolveProjectPath(path);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Header row; each following row holds the same three columns in this order.
                sb.AppendLine("LastWriteTime\tLength\tName");
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(pathFile);
                System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly;
                // Conversion is done by ClassSystem.ToBoolean; whatever it does not treat as true
                // leaves the listing at the top level only.
                if (ClassSystem.ToBoolean(recursive)) searchOption = System.IO.SearchOption.AllDirectories;
                foreach (var fi in di.GetFiles("*.*", searchOption))
                {
                    // Skips any file whose directory path contains ".backup" anywhere, e.g. both
                    // C:\proj\.backup\a.txt and files in deeper folders below it.
                    if (fi.DirectoryName.Contains(".backup"))
                    {
                        continue;
                    }
                    // LastWriteTime is formatted with the current culture, and only the file name
                    // (not its relative path) is listed, so recursive listings can show equal
                    // names from different folders.
                    sb.AppendLine(string.Format("{0}\t{1}\t{2}", fi.LastWriteTime, fi.Length, fi.Name));
                }

                ExecuteResult = sb.ToString();
                ExecuteResultMessage = ExecuteResult; 
            }
            catch (Exception exc)
            {
                ExecuteResult = exc.Message;
                IsExecuteError = true;
            }
            finally
            {
                ExecuteThread = null;
            }
        }
    }
    /// <summary>
    /// Describes every diagram of the open project that sits directly in one folder: name,
    /// parameters and code.
    /// </summary>
    class AutoDesignerTool_list_project_diagrams : AutoDesignerToolBase
    {
        public string path
        {
            get;
            set;
        } = "";
        public AutoDesignerTool_list_project_diagrams(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }
        public AutoDesignerTool_list_project_diagrams(AutoDesigner.MessageSessionData data)
        {
            SessionData = data;
            path = data.ToolArguments.TryGetValue("path", out var path_value) ? path_value : "";
            Initialize();
        }
        private void Initialize()
        {
            CanExecute = Infrastructure.Settings.Instance.AutoDesignerAccessListDiagrams;
            AfterExecuteSendMessage = true;
            ExpanderTitle = "Получение списка диаграмм из текущего проекта";
            ExpanderMessage = "Входные данные:" + Environment.NewLine;
            ExpanderMessage += "path: " + path + Environment.NewLine;
        }
        public override void ExecuteThreadProcessed()
        {
            try
            {
                // The folder is resolved from the project directory and path, then trimmed of a
                // trailing separator so it compares equal to DirectoryName values.
                string folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(App.MainModel.Project.ProjectFile.DirectoryName, path));
                folder = folder.TrimEnd(System.IO.Path.DirectorySeparatorChar);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("---");
                List<string> files = new List<string>();
                List<string> files_from_folder = new List<string>();
                // All diagram paths are collected, because the helpers below look a diagram up by
                // name within this full list.
                foreach (var f in App.MainModel.Project.Diagrams)
                {
                    files.Add(f.ThisPath.ToString());
                    string folder2 = f.ThisPath.DirectoryName.TrimEnd(System.IO.Path.DirectorySeparatorChar);
                    // Only diagrams directly in the folder match; diagrams in its subfolders are
                    // not included.
                    if (folder.Equals(folder2, System.StringComparison.OrdinalIgnoreCase))
                    {
                        files_from_folder.Add(f.ThisPath.ToString());
                    }
                }
                // Each diagram produces a block closed by "---", after the opening "---" line
                // written above.
                foreach (var f in files_from_folder)
                {
                    var dname = System.IO.Path.GetFileNameWithoutExtension(f);

                    // Arguments and code are fetched by file name without extension from the full
                    // project list.
                    List<DiagramArgument> inout_arguments = AutoDesigner.AutoDesignerHelpers.GetArgumentsDiagram(files, dname);
                    string text = AutoDesigner.AutoDesignerHelpers.GetPSCodeDiagram(files, dname);

                    sb.AppendLine("Диаграмма \"" + System.IO.Path.GetFileName(f) + "\"");
                    sb.AppendLine("Описание: нет");

                    string input_arguments = "";
                    string output_arguments = "";

                    // Direction is tested by substring, so a direction containing both "In" and
                    // "Out" puts the argument in both lists.
                    foreach (var ppa in inout_arguments)
                    {
                        if(ppa.Direction.Contains("In"))
                        {
                            if (input_arguments.Length > 0) input_arguments += ", ";
                            input_arguments += ppa.Name;
                        }
                        if (ppa.Direction.Contains("Out"))
                        {
                            if (output_arguments.Length > 0) output_arguments += ", ";
                            output_arguments += ppa.Name;
                        }
                    }

                    // Empty lists are replaced with "нет", so both parameter lines below are
                    // written for every diagram.
                    if (input_arguments.Length == 0) input_arguments = "нет";
                    if (output_arguments.Length == 0) output_arguments = "нет";

                    if (input_arguments.Length > 0) sb.AppendLine("Входные параметры: " + input_arguments);
                    if (output_arguments.Length > 0) sb.AppendLine("Выходные параметры: " + output_arguments);
                    // The code section is omitted when the helper returns an empty string.
                    if (text.Length > 0) sb.AppendLine("Код диаграммы:" + Environment.NewLine + text);

                    sb.AppendLine("---");
                }

                ExecuteResult = sb.ToString();
                ExecuteResultMessage = ExecuteResult;
            }
            catch (Exception exc)
            {
                ExecuteResult = exc.Message;
                IsExecuteError = true;
            }
            finally
            {
                ExecuteThread = null;
            }
        }
    }
    /// <summary>
    /// Returns the full definitions of the functions used by a diagram's code so they can be known
    /// before the diagram is created.
    /// </summary>
    class AutoDesignerTool_get_used_functions_full_definitions : AutoDesignerToolBase
    {
        /// <summary>
        /// Set by the caller when this tool is run in place of a diagram-creation request; it adds
        /// an explanation at the top of the reply.
        /// </summary>
        public bool IsReplaceCreateDiagram = false;

        public string diagram_name
        {
            get;
            set;
        } = "";
        public string diagram_prototype_code
        {
            get;
            set;
        } = "";
        public string diagram_code
        {
            get;
            set;
        } = "";
        public AutoDesignerTool_get_used_functions_full_definitions(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }
        public AutoDesignerTool_get_used_functions_full_definitions(AutoDesigner.MessageSessionData data)
        {
            SessionData = data;
            diagram_name = data.ToolArguments.TryGetValue("diagram_name", out var diagram_name_value) ? diagram_name_value : "";
            diagram_prototype_code = data.ToolArguments.TryGetValue("diagram_prototype_code", out var diagram_prototype_code_value) ? diagram_prototype_code_value : "";
            diagram_code = data.ToolArguments.TryGetValue("diagram_code", out var diagram_code_value) ? diagram_code_value : "";
            Initialize();
        }
        private void Initialize()
        {
            CanExecute = true;
            AfterExecuteSendMessage = true;
            ExpanderTitle = "Проектирование диаграммы";
            ExpanderMessage = "Пожалуйста подождите. Идет проектирование диаграммы..." + Environment.NewLine;
        }
        public override void ExecuteThreadProcessed()
        {
            try
            {
                // Falls back to diagram_code when no prototype code was passed, so either argument
                // can carry the code.
                if (diagram_prototype_code.Length == 0) diagram_prototype_code = diagram_code;

                // The helper returns one text entry per function definition; an empty list means
                // nothing needs defining.
                List<string> code = AutoDesigner.AutoDesignerHelpers.CollectBlockPrototypesStep3(diagram_prototype_code);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                string tmp_message = "";

                if (IsReplaceCreateDiagram)
                {
                    sb.AppendLine("Диаграмма не была создана. Прежде чем создавать диаграмму, вам необходимо получить определения функций. Определения функций перечислены ниже. Теперь следующий шаг - создать диаграмму.");
                    sb.AppendLine();
                }

                // An empty list still yields a non-empty reply, so the caller always gets text
                // back.
                if (code.Count == 0)
                {
                   sb.AppendLine("Нет необходимости предоставлять определение функции для этого кода.");
                }

                foreach (var item in code)
                {
                    sb.AppendLine(item);
                    // Any entry starting with "Desktop_" triggers one extra hint about selector
                    // format, appended once after all definitions.
                    if (item.StartsWith("Desktop_"))
                    {
                        tmp_message = "Используйте формат UiPath в селекторах для всех функций Desktop_ !";
                    }
                }

                if (tmp_message.Length > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine(tmp_message);
                }

                ExecuteResult = sb.ToString();
                ExecuteResultMessage = "Проектирование выполнено";
            }
            catch (Exception exc)
            {
                // Unlike the file tools, the exception text goes to ExecuteResultMessage, leaving
                // ExecuteResult unchanged.
                ExecuteResultMessage = exc.Message;
                IsExecuteError = true;
            }
            finally
            {
                ExecuteThread = null;
            }
        }
    }
    /// <summary>
    /// Creates a diagram file from generated code and then registers it in the open project.
    /// </summary>
    class AutoDesignerTool_create_diagram : AutoDesignerToolBase
    {
        public string diagram_name
        {
            get;
            set;
        } = "";
        public string diagram_description
        {
            get;
            set;
        } = "";
        public string diagram_code
        {
            get;
            set;
        } = "";
        public string input_arguments
        {
            get;
            set;
        } = "";
        public string output_arguments
        {
            get;
            set;
        } = "";
        public AutoDesignerTool_create_diagram(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }
        public AutoDesignerTool_create_diagram(AutoDesigner.MessageSessionData data)
        {
            SessionData = data;
            diagram_name = data.ToolArguments.TryGetValue("diagram_name", out var diagram_name_value) ? diagram_name_value : "";
            diagram_description = data.ToolArguments.TryGetValue("diagram_description", out var diagram_description_value) ? diagram_description_value : "";
            diagram_code = data.ToolArguments.TryGetValue("diagram_code", out var diagram_code_value) ? diagram_code_value : "";
            input_arguments = data.ToolArguments.TryGetValue("input_arguments", out var input_arguments_value) ? input_arguments_value : "";
            output_arguments = data.ToolArguments.TryGetValue("output_arguments", out var output_arguments_value) ? output_arguments_value : "";
            Initialize();
        }
        private void Initialize()
        {
            // CanExecute follows a settings switch, and the expander title embeds the diagram
            // name, so Initialize must run after it is assigned.
            CanExecute = Infrastructure.Settings.Instance.AutoDesignerAccessCreateDiagrams;
            AfterExecuteSendMessage = true;
            ExpanderTitle = "Создание диаграммы \"" + diagram_name + "\"";
            ExpanderMessage = "Пожалуйста подождите. Идет создание диаграммы..." + Environment.NewLine;
        }
        private static string ResolveProjectPath(string relativePath)
        {
            string baseDir = App.MainModel.Project.ProjectFile.DirectoryName;
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string baseTrimmed = baseFull.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, relativePath));
            if (!fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar).Equals(baseTrimmed, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(baseTrimmed + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Путь находится за пределами папки проекта: " + relativePath);
            return fullPath;
        }
        public override void ExecuteThreadProcessed()
        {
            try
            {
                // Forward slashes are turned into backslashes before the path is checked and
                // combined.
                diagram_name = diagram_name.Replace("/", @"\");

                // Called only for its check: it throws for names that leave the project folder,
                // and its return value is not used.
                ResolveProjectPath(diagram_name);
                // The file path is the project directory joined with the name, e.g.
                // "flows\main.process" under C:\proj gives C:\proj\flows\main.process.
                string fileDiagramAbs = System.IO.Path.Combine(App.MainModel.Project.ProjectFile.DirectoryName, diagram_name);

                // Subfolders named in diagram_name are created first so the helper can write the
                // file.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fileDiagramAbs));

                // Any diagram already registered at this path is removed from the project on the
                // UI thread; Invoke blocks until that finishes, so removal completes before the
                // file is rewritten.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    App.MainModel.RemoveDiagramFromProject(fileDiagramAbs);
                });

                // Converts the diagram code into a diagram file at the target path; the result
                // carries a critical flag and a message.
                var r = AutoDesigner.AutoDesignerHelpers.CreateDiagram(diagram_code, fileDiagramAbs);

                if (r.IsCritical)
                {
                    // In the test mode the critical message is also written to the designer log.
                    if (MainHelpers.Paths.IsAutoDesignerTest)
                    {
                        App.MainModel.AutoDesigner.Log.Error(r.Message);
                    }

                    ExecuteResult = r.Message;
                    ExecuteResultMessage = "Создание диаграммы выполнено с ошибкой";
                    IsExecuteError = true;
                    return;
                }

                // A non-critical result is not enough: the file must actually exist, otherwise
                // creation is reported as failed with the helper's message.
                if (!System.IO.File.Exists(fileDiagramAbs))
                {
                    ExecuteResult = r.Message;
                    ExecuteResultMessage = "Создание диаграммы выполнено с ошибкой. Файл с диаграммой не был создан.";
                    IsExecuteError = true;
                    return;
                }

                // Registration in the model is queued with BeginInvoke and not awaited, so the
                // success result below is set before the diagram appears in the project.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    App.MainModel.CreateDiagram(fileDiagramAbs, diagram_description, diagram_code, input_arguments, output_arguments);
                }), System.Windows.Threading.DispatcherPriority.Normal);

                ExecuteResult = "Диаграмма создана";
                ExecuteResultMessage = "Обновление выполнено";
            }
            catch (Exception exc)
            {
                ExecuteResultMessage = exc.Message;
                IsExecuteError = true;
            }
            finally
            {
                ExecuteThread = null;
            }
        }
    }
    /// <summary>
    /// Runs a project diagram, waits for it to stop or pause, reports its result, and on selector
    /// errors asks the chat model for a new selector and reruns, at most three times per block.
    /// </summary>
    class AutoDesignerTool_execute_diagram : AutoDesignerToolBase
    {
        public string diagram_name
        {
            get;
            set;
        } = "";
        public string arguments
        {
            get;
            set;
        } = "";

        /// <summary>
        /// Maps a block ID to the selector last known for it: first the failing one, then the one
        /// proposed by the model.
        /// </summary>
        Dictionary<System.Guid, string> ErrorSelector = new Dictionary<System.Guid, string>();
        /// <summary>
        /// Consecutive selector failures for the same block; it restarts at 1 when a block not yet
        /// in ErrorSelector fails.
        /// </summary>
        int ErrorSelectorCount = 0;

        public AutoDesignerTool_execute_diagram(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }
        public AutoDesignerTool_execute_diagram(AutoDesigner.MessageSessionData data)
        {
            SessionData = data;
            diagram_name = data.ToolArguments.TryGetValue("diagram_name", out var diagram_name_value) ? diagram_name_value : "";
            arguments = data.ToolArguments.TryGetValue("arguments", out var arguments_value) ? arguments_value : "";
            Initialize();
        }
        private void Initialize()
        {
            CanExecute = Infrastructure.Settings.Instance.AutoDesignerAccessExecuteDiagrams;
            AfterExecuteSendMessage = true;
            ExpanderTitle = "Выполнение диаграммы \"" + diagram_name + "\"";
            ExpanderMessage = "Пожалуйста подождите. Идет выполнение диаграммы..." + Environment.NewLine;
        }
        /// <summary>
        /// Each loop pass starts the diagram, waits for it to stop or pause, collects the result,
        /// and either retries after a selector fix or stops and breaks.
        /// </summary>
        public override async void ExecuteThreadProcessed()
        {
            try
            {
                string status = "";
                diagram_name = diagram_name.Replace("/", @"\");
                // Only the bare diagram name is used, e.g. "flows/main.process" becomes "main".
                diagram_name = System.IO.Path.GetFileNameWithoutExtension(diagram_name);
                // Counters and the selector map are reset per call so retries from an earlier run
                // do not count.
                ErrorSelectorCount = 0;
                ErrorSelector.Clear();

                while (true)
                {
                    // Checked once per pass, so an abort takes effect before the next start but
                    // not during the waits below.
                    if (ExecuteThreadAbort) return;

                    // When screenshots are enabled, each pass publishes a new path, Screenshot.png
                    // in a fresh GUID-named folder, through the shared global;
                    // ErrorSelectorProcessed reads that global to attach the image. Otherwise the
                    // global is cleared.
                    if (Infrastructure.Settings.Instance.AutoDesignerAccessErrorAddScreenshot)
                    {
                        string tmpfile = System.IO.Path.Combine(MainHelpers.Paths.PathAutoDesignerFiles, Guid.NewGuid().ToString());
                        System.IO.Directory.CreateDirectory(tmpfile);
                        string fileScreenshot = System.IO.Path.Combine(tmpfile, "Screenshot.png");
                        Models.Globals.Variables.ErrorFileScreenshot = fileScreenshot;
                    }
                    else Models.Globals.Variables.ErrorFileScreenshot = "";

                    // Starting the diagram touches the model, so it runs on the UI thread; a
                    // non-empty returned status means the start failed.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        status = App.MainModel.AutoDesignerExecuteDiagram(diagram_name, arguments);
                    }, System.Windows.Threading.DispatcherPriority.Normal);

                    if (status.Length > 0)
                    {
                        ExecuteResult = status;
                        ExecuteResultMessage = "Ошибка выполнения диаграммы";
                        return;
                    }

                    // The fixed 3 s delay gives the run time to leave its idle state before
                    // polling, so the loop below does not see the old stop state and exit at once.
                    System.Threading.Thread.Sleep(3000);
                    // Polls every 500 ms until the global mode is stop or a pause mode; there is
                    // no time limit on this wait.
                    while (true)
                    {
                        System.Threading.Thread.Sleep(500);
                        if (Models.Globals.Variables.IsStopMode || Models.Globals.Variables.IsCurrentModeInPauseModes)
                        {
                            break;
                        }
                    }
                    // An extra second before reading the result after the stop or pause is
                    // detected.
                    System.Threading.Thread.Sleep(1000);

                    bool iserror = false;

                    // The result text and error flag are read on the UI thread; iserror is
                    // assigned inside the lambda, which is why Invoke must finish first.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        status = App.MainModel.GetExecuteDiagramResult(diagram_name, out iserror);
                    }, System.Windows.Threading.DispatcherPriority.Normal);

                    ExecuteResult = status;
                    ExecuteResultMessage = "Диаграмма выполнена";
                    IsExecuteError = iserror;

                    // A selector error leaves the run paused at the failing block, whose ID is in
                    // __NextBlockID.
                    if (Models.Globals.Variables.IsErrorSelector) // Ошибка селектора. Заново пытаемся исправить ошибку
                    {
                        // Repeated failures at the same block increment the count. Trace: block X
                        // fails → 1, and ErrorSelectorProcessed records X; X fails again → 2, then
                        // 3; a fourth failure gives 4 and falls through to stopping.
                        if (ErrorSelector.ContainsKey(Models.Globals.Variables.__NextBlockID))
                        {
                            ErrorSelectorCount += 1;
                        }
                        else
                        {
                            ErrorSelectorCount = 1;
                        }
                        if (ErrorSelectorCount <= 3) // Только 3 раза пытаемся исправить ошибку
                        {
                            // The flag is cleared before the repair so the next pass only sees a
                            // new selector error.
                            Models.Globals.Variables.IsErrorSelector = false;

                            // The repair runs on a worker task; after it completes, continue
                            // reruns the diagram from the top of the loop.
                            await System.Threading.Tasks.Task.Run(() => { ErrorSelectorProcessed(status); });

                            continue;
                        }
                    }

                    // Reached when there is no selector error or the three attempts are used up.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Selector changes are handed to the model only when the final run still
                        // ended in error.
                        if (ErrorSelector.Count > 0 && IsExecuteError)
                        {
                            App.MainModel.AddAutoDesignerErrorSelector(ErrorSelector);
                        }

                        // The run is always stopped before returning, which also ends any pause
                        // left by a selector error.
                        App.MainModel.SendStop();
                    }, System.Windows.Threading.DispatcherPriority.Normal);

                    break;
                }
            }
            catch (Exception exc)
            {
                ExecuteResultMessage = exc.Message;
                IsExecuteError = true;
            }
            finally
            {
                ExecuteThread = null;
            }
        }
        /// <summary>
        /// Builds a prompt from the failing selector, the current diagram code, the user's first
        /// chat message, the page structure and an optional screenshot, sends it to the chat model,
        /// and applies the selector found in the JSON reply.
        /// </summary>
        void ErrorSelectorProcessed(string status)
        {
            // An overlay tells the user a retry is in progress; it is closed in finally on every
            // exit path.
            ClassShowTextOverlay cs = new ClassShowTextOverlay();
            try
            {
                cs.Show(string.Format("({0}) Ошибка селектора. Ищем новый селектор и заново повторяем попытку.", ErrorSelectorCount), false);
                // These globals are filled by the failing run; the page structure is later
                // shortened if the prompt is too long.
                string fileScreenshot = Models.Globals.Variables.ErrorFileScreenshot;
                string error = Models.Globals.Variables.ErrorSelectorValue;
                string htmlContent = Models.Globals.Variables.ErrorSelectorPageStructure;
                string currentSelector = "";
                string currentPSCode = "";
                string usermessage = "";

                // The current block's selector, the diagram code and the first user message are
                // read from the model on the UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    currentSelector = App.MainModel.GetOldSelectorCurrentBlock();
                    currentPSCode = App.MainModel.GetCurrentPSCodeDiagram();
                    usermessage = App.MainModel.GetFirstUserMessageAutoDesignerShat();
                }, System.Windows.Threading.DispatcherPriority.Normal);

                // The failing selector is recorded before asking the model, so the block counts as
                // seen by the caller's retry counter even if no new selector is found.
                ErrorSelector[Models.Globals.Variables.__NextBlockID] = currentSelector ?? "";

                // Instructs the model to reply with a JSON object whose only field is NewSelector;
                // the parser below depends on that field name.
                string systemMessage = @"We are debugging PowerShell-based RPA automation script which uses selectors. One of selectors just failed and you need to provide the correct one instead. User gives you current automation task, current RPA automation code, the line the selector failed and error message it failed with, current browser or desktop DOM tree and a screenshot of the problem.

- For all functions that require browser selectors pass CSS selectors instead of XPath
- For all functions that require desktop UI selectors pass UIPath XML desktop selectors in one-line

Respond with simple JSON containing new selector instead of provided one, in the following format:
{
""NewSelector"":""<your_new_selector>""
}";
                string userMessage = @"The user's task: {USERMESSAGE}

Current RPA script code:
 {CURRENTPSCODE}

Current selector: {CURRENTSELECTOR}
During debug run we got selector error: {CURRENTERROR}

We see the following DOM now:
{PAGESTRUCTURE}

We attached screenshot of the problem.

Please specify the correct selector.";

                // Placeholders are filled by plain string replacement.
                userMessage = userMessage.Replace("{USERMESSAGE}", usermessage);
                userMessage = userMessage.Replace("{CURRENTPSCODE}", currentPSCode);
                userMessage = userMessage.Replace("{CURRENTSELECTOR}", currentSelector);
                userMessage = userMessage.Replace("{CURRENTERROR}", error);
                userMessage = userMessage.Replace("{PAGESTRUCTURE}", htmlContent);

                // The screenshot path is appended after a "|||" separator.
                if (fileScreenshot.IsNotEmpty())
                {
                    userMessage += ("|||" + fileScreenshot);
                }

                // Chat table with two rows, system then user.
                var dt = AutoDesigner.AutoDesignerHelpers.CreateTableChats();
                dt.Rows.Add("system", systemMessage, null, null);
                dt.Rows.Add("user", userMessage, null, null);

                // The current date is the session name only if reading the chat ID throws.
                string session_name = DateTime.Now.ToString("yyyy-MM-dd");
                try
                {
                    session_name = App.MainModel.AutoDesigner.ThisSession.Chat.UniqueId;
                }
                catch { }

                // Counts prompt shortenings; at most three are made.
                int i = 0;

                while (true)
                {
                    if (ExecuteThreadAbort) return;

                    // Blocking chat request with the model configured for the designer.
                    PSResult result = App.MainModel.AutoDesigner.cChat.ChatCompletions
                        (session_name, dt, null, null, null,
                            null, App.MainModel.AutoDesigner.ChatCompletionsModel, null, 0, 10000, true, 300);

                    if (ExecuteThreadAbort) return;

                    // An error is logged, and only a "prompt is too long:" error leads to a retry;
                    // any other error ends the attempt without a new selector.
                    if (result.IsError)
                    {
                        App.MainModel.AutoDesigner.Log.Log("ErrorMessage: " + result.ErrorMessage);
                        if (i < 3 && result.ErrorMessage.Contains("prompt is too long:"))
                        {
                            i++;
                            // Drops the last sixth of the page structure and appends a closing
                            // html tag, e.g. 6000 characters become 5000 plus "</html>"; the
                            // prompt is then rebuilt from the template with the shorter text.
                            int l = htmlContent.Length;
                            htmlContent = htmlContent.Substring(0, htmlContent.Length - (l / 6));
                            htmlContent += "</html>";
                            userMessage = @"The user's task: {USERMESSAGE}

Current RPA script code: {CURRENTPSCODE}

Current selector: {CURRENTSELECTOR}
During debug run we got selector error: {CURRENTERROR}

We see the following DOM now:
{PAGESTRUCTURE}

We attached screenshot of the problem.

Please specify the correct selector.";
                            userMessage = userMessage.Replace("{USERMESSAGE}", usermessage);
                            userMessage = userMessage.Replace("{CURRENTPSCODE}", currentPSCode);
                            userMessage = userMessage.Replace("{CURRENTSELECTOR}", currentSelector);
                            userMessage = userMessage.Replace("{CURRENTERROR}", error);
                            userMessage = userMessage.Replace("{PAGESTRUCTURE}", htmlContent);

                            if (fileScreenshot.IsNotEmpty())
                            {
                                userMessage += ("|||" + fileScreenshot);
                            }

                            // The table is refilled rather than extended so only the shortened
                            // prompt is sent.
                            dt.Rows.Clear();
                            dt.Rows.Add("system", systemMessage, null, null);
                            dt.Rows.Add("user", userMessage, null, null);
                            continue;
                        }
                        break;
                    }
                    // The reply may contain text around the JSON, so the object is cut out by
                    // position instead of deserializing the whole reply.
                    string response_text = result.Result2;
                    App.MainModel.AutoDesigner.Log.Log("ErrorMessage: " + result.ErrorMessage);
                    //Новый селектор
                    int pos0 = response_text.IndexOf(@"""NewSelector"":");
                    if (pos0 >= 0)
                    {
                        // Takes the last "{" before the key and the first "}" after it. Example:
                        // 'Use {"NewSelector":"#btn"} now' yields '{"NewSelector":"#btn"}'.
                        int pos_start = response_text.LastIndexOf("{", pos0);
                        int pos_end = response_text.IndexOf("}", pos0);
                        pos_end++;
                        string jsonRow = response_text.Substring(pos_start, pos_end - pos_start);
                        NewSelectorRoot jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject<NewSelectorRoot>(jsonRow);
                        // Only a non-empty selector is applied; otherwise the block keeps its old
                        // selector and the caller's retry simply reruns.
                        if (jsonObj != null && jsonObj.NewSelector.IsNotEmpty())
                        {
                            // The new selector replaces the failing one in the map, so the final
                            // map holds the selectors that were proposed.
                            ErrorSelector[Models.Globals.Variables.__NextBlockID] = jsonObj.NewSelector;
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                App.MainModel.SetNewSelector(jsonObj.NewSelector);
                            }, System.Windows.Threading.DispatcherPriority.Normal);
                        }
                    }
                    // One successful reply ends the loop whether or not a selector was found.
                    break;
                }
            }
            catch { }
            finally
            {
                // Any exception inside is swallowed, so the caller continues and reruns the
                // diagram as if no selector had been found.
                cs?.Close();
            }
        }
        /// <summary>
        /// Shape of the JSON object expected in the model's reply.
        /// </summary>
        public class NewSelectorRoot
        {
            public string NewSelector { get; set; }
        }
    }
    /// <summary>
    /// Removes a diagram from the open project after checking that its path is inside the project
    /// folder.
    /// </summary>
    class AutoDesignerTool_delete_diagram : AutoDesignerToolBase
    {
        public string diagram_name
        {
            get;
            set;
        } = "";
        public AutoDesignerTool_delete_diagram(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }
        public AutoDesignerTool_delete_diagram(AutoDesigner.MessageSessionData data)
        {
            SessionData = data;
            diagram_name = data.ToolArguments.TryGetValue("diagram_name", out var diagram_name_value) ? diagram_name_value : "";
            Initialize();
        }
        private void Initialize()
        {
            CanExecute = Infrastructure.Settings.Instance.AutoDesignerAccessDeleteDiagrams;
            AfterExecuteSendMessage = true;
            ExpanderTitle = "Удаление диаграммы \"" + diagram_name + "\"";
            ExpanderMessage = "Пожалуйста подождите. Идет удаление диаграммы..." + Environment.NewLine;
        }
        private static string ResolveProjectPath(string relativePath)
        {
            string baseDir = App.MainModel.Project.ProjectFile.DirectoryName;
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string baseTrimmed = baseFull.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, relativePath));
            if (!fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar).Equals(baseTrimmed, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(baseTrimmed + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Путь находится за пределами папки проекта: " + relativePath);
            return fullPath;
        }
        /// <summary>
        /// The path is checked and built the same way as in the create tool, then removal runs on
        /// the UI thread.
        /// </summary>
        public override async void ExecuteThreadProcessed()
        {
            try
            {
                diagram_name = diagram_name.Replace("/", @"\");

                // Thrown only for paths that leave the project folder; the returned path is not
                // used.
                ResolveProjectPath(diagram_name);
                string fileDiagramAbs = System.IO.Path.Combine(App.MainModel.Project.ProjectFile.DirectoryName, diagram_name);

                // The parent folder is created if missing before the removal call.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fileDiagramAbs));

                // Invoke waits for removal to finish, so the success text below follows a
                // completed removal.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    App.MainModel.RemoveDiagramFromProject(fileDiagramAbs);
                });

                // Reported as done whenever the removal call does not throw; the result does not
                // depend on whether a diagram was registered at that path.
                ExecuteResult = "Диаграмма удалена";
                ExecuteResultMessage = "Удаление выполнено";
            }
            catch (Exception exc)
            {
                ExecuteResultMessage = exc.Message;
                IsExecuteError = true;
            }
            finally
            {
                ExecuteThread = null;
            }
        }
    }



    /// <summary>
    /// Puts a selector supplied in the tool call into the paused block so the run can go on.
    /// </summary>
    class AutoDesignerTool_correct_selector : AutoDesignerToolBase
    {
        public string value
        {
            get;
            set;
        } = "";
        /// <summary>
        /// Set to true only after the selector was applied.
        /// </summary>
        public bool IsContinueWork = false;
        public AutoDesignerTool_correct_selector(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }
        public AutoDesignerTool_correct_selector(AutoDesigner.MessageSessionData data)
        {
            SessionData = data;
            value = data.ToolArguments.TryGetValue("value", out var value_value) ? value_value : "";
            Initialize();
        }
        private void Initialize()
        {
            CanExecute = true;
            // No follow-up message is sent after this tool runs.
            AfterExecuteSendMessage = false;
        }
        public override void ExecuteThreadProcessed()
        {
            try
            {
                // A selector can only be replaced while the run is in a pause mode; otherwise an
                // English notice is returned and nothing changes.
                if (!Models.Globals.Variables.IsCurrentModeInPauseModes)
                {
                    ExecuteResult = "The chart is not on pause";
                    ExecuteResultMessage = "Ошибка обработки запроса";
                    return;
                }

                // The selector is applied to the current block on the UI thread and Invoke waits
                // for it.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    App.MainModel.SetNewSelector(value);
                }, System.Windows.Threading.DispatcherPriority.Normal);

                ExecuteResult = "A new selector has been inserted into the block. We continue to work";
                ExecuteResultMessage = "Селектор исправлен";
                IsContinueWork = true;
            }
            catch (Exception exc)
            {
                ExecuteResultMessage = exc.Message;
                IsExecuteError = true;
            }
            finally
            {
                ExecuteThread = null;
            }
        }
    }
}
