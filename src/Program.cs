using System;
using System.Linq;
using System.Reflection;

namespace NeoDecompiler
{
    class Program
    {
        static void Main(string[] args)
        {
            string filename_in ="", filename_out ="";
            string cmd_filename = "";
            int code_page = 1251; 
            // Counts the non-option arguments seen so far, to place each as the input or output
            // file.
            int names = 0;

            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            
            Console.WriteLine("ObbeRen Neo Sign 0f Misery Decompiler {0}.{1}{2} \r\n(C) VallaRel, 2013\r\n",
                v.Major, v.Minor, (v.Revision == 0 ? "" : "."+v.Revision.ToString()));
            
            // декодирование параметров командной строки и вывод справки 
            // по использованию программы, если параметры не уазаны
            if (args.Length == 0)
            {
                Console.WriteLine("Использование:");
			    Console.WriteLine("NeoDecompiler.exe file_in [file_out] [-descr=descr_file] [-cp=code_page] [-v]");
                Console.WriteLine("  file_in\tИмя файла скрипта для декомпиляции.");
                Console.WriteLine("  file_out\tИмя файла для текста декомпилированного скрипта.\r\n\t\tЕсли не указан, текст будет выведен на экран.");
                Console.WriteLine("  descr_file\tфайл описаний команд Neo Sign 0f Misery.\r\n\t\tОбычно имеет имя NeoS0M.cmd. Если не указан,\r\n\t\tбудет использован файл NeoS0M.cmd из текущей директории.");
                Console.WriteLine("  code_page\tКодовая страница для ANSI-строк в тексте скрипта.\r\n\t\tПо умолчанию используется кодовая страница 1251 (русская).");
                Console.WriteLine("  -v\t\tРежим вывода подробной информации о процессе декомпиляции.");
                Console.WriteLine("\nБолее подробную информацию об использовании программы см. в файле NeoDecompiler.chm");
                
                return;
            }
            for (int i=0; i < args.Count(); i++)
            {
                string p = args[i];
                bool argdecoded = false;
                // Options are matched case-insensitively and may appear anywhere among the file
                // names; argdecoded keeps one argument from being taken by two branches.
                if (p.StartsWith("-descr=", StringComparison.OrdinalIgnoreCase))
                {
                    cmd_filename = p.Substring("-descr=".Length);
                    argdecoded = true;
                }
                if ((!argdecoded) && (p.StartsWith("-cp=", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        // A non-numeric value falls back to 1251; a numeric one is not checked
                        // here against the installed code pages.
                        code_page = Convert.ToInt32(p.Substring("-cp=".Length));
                    }
                    catch (Exception)
                    {
                        Logger.Log("ОШИБКА: Неверная кодовая страница. Используется кодовая страница по умолчанию (1251).",true);
                        code_page = 1251;
                    }
                    argdecoded = true;
                }
                if ((!argdecoded) && (p.ToLower() == "-v"))
                {
                    Logger.Verbose = true;
                    argdecoded = true;
                }
                if (!argdecoded)
                {
                    // File names are picked by their index among the non-option arguments. The
                    // input file comes first and the output file second, and later extra names
                    // are ignored.
                    switch (names++)
                    {
                        case 0: filename_in = p; break;
                        case 1: filename_out = p; break;
                        default : break;
                    }
                }
            }
            
            // An empty cmd_filename makes the constructor use NeoS0M.cmd from the current
            // directory.
            Decompiler d = new Decompiler(cmd_filename, code_page);

            if (d.initialized)
            {
                Logger.Log(string.Format("Выполняется декомпиляция файла «{0}».",filename_in),true);
                switch (d.DecompileFile(filename_in))
                { 
                    case Decompiler.DecompilingError.OK:
                        // An empty filename_out sends the text to the console.
                        d.OutputDecompiledText(filename_out);
                        Logger.Log("Декомпиляция выполнена успешно.",true);
                        break;
                    case Decompiler.DecompilingError.FILE_NOT_FOUND:
                        Logger.Log(string.Format("Файл «{0}» не найден.",filename_in), true);
                        break;
                    case Decompiler.DecompilingError.NOT_S0M_SCRIPT:
                        Logger.Log(string.Format("Файл «{0}» не является откомпилированным скриптом Neo Sign 0f Misery.", filename_in),true);
                        break;
                    case Decompiler.DecompilingError.CHECKSUM_FAILED:
                        Logger.Log(string.Format("Контрольная сумма скрипта неверна."), true);
                        break; 
                    case Decompiler.DecompilingError.INVALID_SECTION_LIST:
                        Logger.Log(string.Format("Некорректный список секций в скрипте."), true);
                        break;
                     case Decompiler.DecompilingError.INVALID_JUMP_TABLE:
                        Logger.Log(string.Format("Некорректная инфорамация в таблице меток."), true);
                        break;   
                    case Decompiler.DecompilingError.CANT_DECOMPILE_SECTION:
                        Logger.Log(string.Format("Декомпиляция секции невозможна."), true);
                        break;
                        
                }
            }    
        }
    }
}
