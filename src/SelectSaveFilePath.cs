using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace GalviNia
{
    /// <summary>
    /// Выбрать образ файла для сохранения.
    /// </summary>
    class SelectSaveFilePath : BaseCommandReworked
    {
        /*
            <!--Параметры для save-диалога
                title - Заголовок окна приглашения
                startpath - Начальный путь для выбора
                filenames - Начальное имя сохраняемого файла
                filter - Фильтр расширений сохраняемых файлов в формате (Details..), например Текстовые файлы (*.txt)}|*.txt|Все файлы (*.*)|*.*
            -->
        */
        readonly JToken requiredParams = new JObject()
        {
            ["title"] = "string",
            ["startpath"] = "string",
            ["filenames"] = "string",
            ["filter"] = "string",
        };


        /// <summary>
        /// GetOutput returns this empty dictionary until Execute has run.
        /// </summary>
        Dictionary<string, object> output = new Dictionary<string, object>();


        protected override JToken GetRequiredParams()
        {
            return requiredParams;
        }

        protected override void Execute(CryptService cryptService, JToken param)
        {
            output.Clear();


            // Missing or null dialog parameters are passed to SaveFile as null strings.
            string title = (string)param["title"];
            string startPath = (string)param["startpath"];
            string filenames = (string)param["filenames"];
            string filter = (string)param["filter"];


            // output becomes the dictionary returned by SaveFile, replacing the instance cleared
            // above.
            output = cryptService.SaveFile(title, startPath, filenames, filter);
        }

        public override Dictionary<string, object> GetOutput()
        {
            return output;
        }
    }
}
