using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace NeoDecompiler
{
    public class Decompiler
    {
        public byte[] script;
        public Section[] sections;
        /// <summary>
        /// Target offset in script mapped to the label name printed before the command or data at
        /// that offset; filled by BuildLabelList.
        /// </summary>
        public Dictionary<int, string> labels;
        /// <summary>
        /// Offset of each jump-table slot in script mapped to the name of the label that the slot's
        /// stored value points to.
        /// </summary>
        public Dictionary<int, string> references;
        public int BYTES_PER_LINE = 16;
        /// <summary>
        /// The constructor overwrites this default with its code_page argument.
        /// </summary>
        public int ScriptCodepage = 1251;
        public bool initialized;
       
        /// <summary>
        /// Opcode, read as a 4-byte integer from the script, mapped to its description.
        /// </summary>
        private Dictionary<int, Command> CommandList;
        private List<string> DecompiledText;
        
        /// <summary>
        /// Start of the LDS section in script, or 0 if the script has none.
        /// </summary>
        public int LDS_Offset;
        // Коды ошибок, возвращаемые DecompileFile
        // OK:                  Декомпиляция успешно завершена, DecompiledText содержит текст выходного файла
        // FILE_NOT_FOUND:      Запрошенный файл не найден
        // NOT_S0M_SCRIPT:      Запрошенный файл не является скриптом Sons of Misery
        // CHECKSUM_FAILED:     Контрольная сумма скрипта неверна
        // INVALID_SECTION_LIST Структура списка секций в файле скрипта не соответствует требованиям
        // INVALID_JUMP_TABLE   В секции JTS обнаружены неверные данные
        // CANT_DECOMPILE_SECTION   Невозможно декомпилировать какую-либо секцию (возможно, не загружен файл NeoS0M.cmd)
        public enum DecompilingError
        {
            OK,FILE_NOT_FOUND, NOT_S0M_SCRIPT, CHECKSUM_FAILED, INVALID_SECTION_LIST, 
            INVALID_JUMP_TABLE, CANT_DECOMPILE_SECTION
        };

        // Конструктор класса. На входе - имя файла с описаниями команд Neo Sign 0f Misery 
        public Decompiler(string cmd_file, int code_page)
        {
            // Starts true and is cleared by a failed load or a missing description file.
            initialized = true;
            LDS_Offset = 0;
            ScriptCodepage = code_page;
            
            labels = new Dictionary<int, string>();
            references = new Dictionary<int, string>();
            // Makes legacy code pages such as 1251 available to Encoding; on .NET Core they are
            // missing without this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Проверяем существование запрошенного файла с описанием команд
            string cmd_fn = cmd_file == "" ? Path.Combine(Directory.GetCurrentDirectory(), "NeoS0M.cmd") : cmd_file;
            // cmd_fn is the given path, or NeoS0M.cmd in the current directory when cmd_file is
            // empty.
            if (File.Exists(cmd_fn))
            {
                initialized &= LoadCommandDescriptions(cmd_fn);
                if (!initialized)
                {
                    Logger.Log(string.Format("Не удалось загрузить описания команд из файла «{0}»", cmd_fn),true);
                    return;
                }
            }
            else
            {
                Logger.Log(string.Format("Файл описания команд «{0}» не найден", cmd_fn),true);
                initialized = false;
            }
        }

        // Чтение из файла описаний команд Neo Sign 0f Misery
        private bool LoadCommandDescriptions(string fname)
        {
            bool success = true;
            // CommandList is replaced on each load, so only descriptions from this file are kept.
            CommandList = new Dictionary<int, Command>();

            // Any exception, including a failure to open the file or a duplicate opcode rejected
            // by CommandList.Add, returns false without a log message.
            try
            {
                using FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read);
                using StreamReader sr = new StreamReader(fs); 
                string curline;
                int linecount = 0;
                while ((curline = sr.ReadLine()) != null )
                {
                    linecount++;
                    // Empty lines are skipped but still counted, so the logged line number matches
                    // the file.
                    if (curline != "")
                        if (!DecodeOneDescription(curline)) 
                        {
                            Logger.Log(string.Format("Ошибка в строке {0} файла описания команд: невозможно декодировать «{1}»",
                                linecount, curline), true);
                            success = false;
                            // Loading stops at the first bad line; commands decoded before it stay
                            // in CommandList.
                            break;
                        }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return success;
        }

        // Декодирование одной строки описания команды
        private bool DecodeOneDescription(string s)
        {   
            // Fields are comma-separated, so no field can contain a comma. Field 0 is the opcode,
            // field 2 sets the Command flag when it is ? or $, and field 3 is the name. Fields 5
            // onward describe parameters, and fields 1 and 4 are not used here.
            string[] sa = s.Split(new char[] {','});
            
            int c1;
            string name;
            
            // первый элемент должен быть целым числом
            try
            {
                // A non-numeric opcode, or a line with fewer than four fields, throws here and
                // makes the line invalid; once sa[3] exists, sa[2] below is in range too.
                c1 = Convert.ToInt32(sa[0]);
                name = sa[3];
            }
            catch (Exception)
            {
                return false;
            };
            
            Command new_command = new Command(c1, name, (sa[2] == "?") || (sa[2] == "$"));

            // декодируем описания параметров команды
            if (sa.Length > 5)
                for (int j =5; j < sa.Length; j++)
                   if (!new_command.ImportParamDescription(sa[j]))
                {
                    // Parameters are reported from 1, so field 5 is parameter 1; a seven-field
                    // line yields parameters 1 and 2 from fields 5 and 6.
                    Logger.Log(string.Format("Некорректное описание параметра {0} команды {1}: {2}",
                        j-4, name, sa[j]), true);
                    return false;
                }
            // A repeated opcode makes Add throw, and the exception reaches the catch in
            // LoadCommandDescriptions.
            CommandList.Add(c1, new_command);
            return true;
        }

        // Построение (необходимо после того, как полностью прочитана секция JTS скрипта), 
        // на основе JTS, списка меток с точками входа, необходимых
        // для декомпиляции функций
        public bool BuildLabelList(int JTS_section)
        {
            if ((sections[JTS_section].Length % 4 != 0) || (sections[JTS_section].IsCodeSection))
                return false;
            
            // One slot per 4 bytes, so a 12-byte JTS gives three slot offsets.
            int [] JTC = new int[sections[JTS_section].Length/4];
            for (int i = 0; i < sections[JTS_section].Length; i +=4)
                JTC[i/4] = BitConverter.ToInt32(script, sections[JTS_section].Start + i);
            
            for (int k = 0; k < JTC.Length; k++)
            {
                // Two reads per entry: the JTS entry gives the slot offset, and the slot holds the
                // target offset.
                int ref_offs = BitConverter.ToInt32(script, JTC[k]);

                IEnumerable<string> label = from l in labels where l.Key == ref_offs select l.Value;
                string name;
                // Slots sharing a target reuse its label. A new name takes the current label
                // count, so the first is ^.Label0 and the next ^.Label1.
                if (label.Count() > 0)
                    name = label.First();
                else
                {
                    name = string.Format("^.Label{0}", labels.Count());
                    labels.Add(ref_offs, name);
                }
                // One entry per JTS entry; two entries naming the same slot offset make Add throw.
                references.Add(JTC[k], name);
            }
            return true;
        }

        public DecompilingError DecompileFile(string fname)
        {
            // просто читаем весь файл в память и проверяем его контрольную сумму и т.п.
            if (!File.Exists(fname))
                return DecompilingError.FILE_NOT_FOUND;
            byte[] file = File.ReadAllBytes(fname);
            Logger.Log(string.Format("Файл «{0}» успешно прочитан.", fname),false);
            if (file.Length < 34)
                return DecompilingError.NOT_S0M_SCRIPT;
            // The last 4 bytes of the file hold the script length; any bytes before the script
            // form a prefix that is skipped.
            int script_len = BitConverter.ToInt32(file, file.Length-4);

            // 20 is the smallest script that holds the 8-byte signature, the 4-byte section count
            // at offset 8 and the 8-byte checksum at the end.
            if ((script_len < 20) || (script_len > file.Length - 4))
                return DecompilingError.NOT_S0M_SCRIPT;

            // 1. Загружаем часть файла, которая содержит код скрипта
            script = new byte[script_len];
            // Example: a 1000-byte file with script_len 900 copies file bytes 96 to 995, and the
            // log below reports the offset as 60h.
            for (int k= 0; k < script_len; k++)
                script[k] = file[file.Length - script_len - 4 + k];

            Logger.Log(string.Format("Размер кода скрипта, байт:\t{0}",script.Length),false);
            if (file.Length - script_len - 4 >0)
                Logger.Log(string.Format("Смещение кода скрипта в файле:\t{0:X}h",file.Length - script.Length - 4),false);


            // убеждаемся, что в начале файла есть сигнатура _NeoS0M_
            if (BitConverter.ToInt64(script, 0) != 0x5F4D30536F654E5F)
                return DecompilingError.NOT_S0M_SCRIPT;

            // убеждаемся, что контрольная сумма верна
            UInt64 checksum = CRC64.Calculate(script, 0, script.Length-8);
            Logger.Log(string.Format("Контрольная сумма скрипта:\t{0:X8}", checksum),false);
            // The checksum covers every script byte except the last 8, where the expected value is
            // stored.
            if (checksum != BitConverter.ToUInt64(script, script.Length -8))
                return DecompilingError.CHECKSUM_FAILED;
            
            // читаем список секций
            int section_count = BitConverter.ToInt32(script, 8);
            if (section_count <= 0)
                return DecompilingError.INVALID_SECTION_LIST;
            Logger.Log(string.Format("Секций в скрипте: {0}",section_count),false);
            
            sections = new Section[section_count];
            // GetSection advances pos past each header, so after this loop pos is where the first
            // section's data begins.
            int pos = 0x0C;
            for (int i = 0; i < sections.Length; i++)
            {
                sections[i] = new Section();
                if (!sections[i].GetSection(this, script, ref pos))
                    return DecompilingError.INVALID_SECTION_LIST;
            }
            // Находим размещение в файле секций с кодом
            // Для секции JTS также строим список меток и точек входа
            for (int i = 0; i < sections.Length; i++)
            {
                // Section data follows the header table back to back, in table order.
                sections[i].Start = pos;
                pos += sections[i].Length;
                Logger.Log(string.Format("Секция №{0}:{1}", i+1, sections[i]),false);
                if (sections[i].Name == "JTS")
                {
                    if (!BuildLabelList(i)) 
                        return DecompilingError.INVALID_JUMP_TABLE;
                    Logger.Log(string.Format("\tСформирован список меток на основе JTS.\n\tВсего меток: {0}, ссылок на метки: {1}",
                        labels.Count, references.Count),false);
                    if (Logger.Verbose)
                        foreach (KeyValuePair<int, string> v in labels)
                            Logger.Log(string.Format("\t\tМетка: {0}\t Смещение: {1:X}h",v.Value,v.Key),false);
                }
                if (sections[i].Name == "LDS")
                    LDS_Offset = sections[i].Start;
            }
            
            DecompiledText = new List<string>();
            DecompiledText.Add("; Decompiled script " + fname);
            DecompiledText.Add("; Date/time: " + DateTime.Now.ToString());
            DecompiledText.Add("");
            
            // декомпилируем все секции
            for (int i = 0; i < sections.Length; i++)
            {
                if (sections[i].IsDecompilable)
                    if (!DecompileSection(i))
                    {
                        Logger.Log(string.Format("Ошибка при декомпиляции секции {0}",sections[i].Name),true);
                        return DecompilingError.CANT_DECOMPILE_SECTION;
                    }
            }

            
            return DecompilingError.OK;
        }

        // Декомпиляция одной секции. 
        public bool DecompileSection(int i) 
        {
            // Each section gets a blank line, a SECTION CODE or SECTION DATA header with its name,
            // and another blank line.
            DecompiledText.Add("");
            DecompiledText.Add(string.Format("SECTION {0} {1}", (sections[i].IsCodeSection ? "CODE" : "DATA"), sections[i].Name));
            DecompiledText.Add("");
            
            if (sections[i].IsCodeSection)
                return DecompileCodeSection(i);
            else
                return DecompileDataSection(i);
        }

        // декомпиляция секции с кодом
        public bool DecompileCodeSection (int i)
        {
            int pos = sections[i].Start;
            // end is the last byte of the section, so the loop runs while a command can still
            // start inside it.
            int end = pos + sections[i].Length - 1;
            IEnumerable<string> label;
            while (pos <= end)
            {
                // если начало команды является меткой, то перед ней надо вывести и саму метку
                label = from l in labels where l.Key == pos select l.Value;
                string strLabel = label.Count() > 0 ? label.First() : "";
                string s;
                // Each command starts with a 4-byte opcode; an opcode missing from CommandList
                // stops the whole section.
                int command = BitConverter.ToInt32(script, pos);
                Command c;
                if (!CommandList.TryGetValue(command, out c))
                {
                    Logger.Log(string.Format("Ошибка. Декомпиляция остановлена на смещении {0}.", pos), true);
                    return false;
                }
                s = c.DecompileCommand(this, script, ref pos, out bool success);
                if (success)
                {
                    // A label gets a blank line before it and is printed only after its command
                    // decoded.
                    if (strLabel != "")
                    {
                        DecompiledText.Add("");
                        DecompiledText.Add(strLabel);
                    }
                    DecompiledText.Add(s);
                }
                else
                {
                    Logger.Log(string.Format("Ошибка. Декомпиляция остановлена на смещении {0}.", pos), true);
                    return false;
                }
            }
            return true;
        }

        // декомпиляция куска ресурса в формате байтов
        public bool DecompileRawData(ref int _from, int _to, string _label)
        {
            int from = _from;
            System.Text.StringBuilder data = new System.Text.StringBuilder();
            int i = 1;

            // декомпиляция одной строки
            if (_label != "")
                DecompiledText.Add(_label);

            // i counts bytes on the current line from 1; an empty range emits only the label.
            while (_from < _to)
            { 
                if (i == 1)
                    data.Append("&DB");
                data.AppendFormat(" ${0:X2}", script[_from]);
                // With 16 bytes per line, a 20-byte range emits a 16-byte line here and then a
                // 4-byte line at the last byte in the else branch. A range of exactly 16 bytes is
                // flushed only here, so it is not written twice.
                if (i == BYTES_PER_LINE)
                {
                    if (_from > from)
                        DecompiledText.Add(data.ToString());
                    
                    i = 1;
                    data.Clear();
                }
                else
                {
                    if (_from == _to - 1)
                        DecompiledText.Add(data.ToString());
                    i++;
                }
                _from++;
            }
            return true;
        }

        // декомпиляция секции с данными
        public bool DecompileDataSection(int section_idx)
        {
            int cur_pos = sections[section_idx].Start;
            bool success = true;
            // Only labels in [Start, Start+Length) are taken, so the end offset added below is
            // never already a key.
            Dictionary<int, string> labels_srt = (from l in labels 
                                                     where ((l.Key>=cur_pos)&&(l.Key<cur_pos + sections[section_idx].Length))
                                                     select new KeyValuePair<int, string>(l.Key, l.Value))
                                                     .ToDictionary(l => l.Key, l => l.Value);
           
            // если секция не начинается меткой, вставляем такую метку в список
            if (labels_srt.ContainsKey(cur_pos))
            {
                // The end offset, with an empty name, only closes the last chunk and is never
                // printed.
                var labels_srt_plus_end 
                    = labels_srt.Union(new Dictionary<int, string>{{sections[section_idx].Start + sections[section_idx].Length,""}});
                labels_srt = (from l in labels_srt_plus_end orderby l.Key select l).ToDictionary(l => l.Key, l => l.Value);
            }
            else
            {
                var labels_srt_plus_start_and_end 
                    = labels_srt.Union(new Dictionary<int, string> {{sections[section_idx].Start, ""}, 
                        {sections[section_idx].Start + sections[section_idx].Length, ""}});
                // Example: Start 100, Length 40 and a label at 120 give keys 100, 120 and 140.
                // Bytes 100 to 119 are dumped without a label line and bytes 120 to 139 under that
                // label.
                labels_srt = (from l in labels_srt_plus_start_and_end orderby l.Key select l).ToDictionary(l => l.Key, l => l.Value);
            }

            // декомпилируем кусок в формате байтов от начала секции до ее конца, с разбиением согласно меткам
            for (int i = 0; i< labels_srt.Count -1; i++)
                DecompileRawData(ref cur_pos, labels_srt.ElementAt(i+1).Key, labels_srt.ElementAt(i).Value);

            return success;
        }

        // вывод декомпилированного скрипта на экран, если fname = "", или в файл fname
        public void OutputDecompiledText(string fname)
        {
            // An empty fname prints to the console. Otherwise the file is written as UTF-16 with a
            // byte order mark, and a write failure is only logged.
            if (fname == "")
                DecompiledText.ForEach(Console.WriteLine);

            else
                try
                {
                    File.WriteAllLines(fname, DecompiledText, Encoding.Unicode);
                }
                catch(Exception)
                {
                    Logger.Log("Ошибка при сохранении текста декомпилированного скрипта в файл.", true);
                }
        }
    }
}
