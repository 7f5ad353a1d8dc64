using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GalviNia
{
    /// <summary>
    /// Shows a file picker. The result dictionary comes unchanged from SelectFiles.
    /// </summary>
    class SelectFileReworked : BaseCommandReworked
    {

        /*
			<param name="title" type="string" valueType="string" description="Заголовок окна приглашения"/>
			<param name="startpath" type="string" valueType="string" description="Начальный путь для выбора"/>
			<param name="filenames" type="string" valueType="string" description="Начальное имя выбираемого файла"/>
			<param name="filter" type="string" valueType="string" description="Фильтр выбираемых файлов в формате (Details...)"/>
			<param name="multiselect" type="bool" valueType="bool" description="true-возможность выбора нескольких файлов;false-только одного"/>
       */
        readonly JToken requiredParams = new JObject()
        {
            ["title"] = "string",
            ["startpath"] = "string",
            ["filenames"] = "string",
            ["filter"] = "string",
            ["multiselect"] = "bool",
        };

        Dictionary<string, object> output = new Dictionary<string, object>();



        protected override JToken GetRequiredParams()
        {
            return requiredParams;
        }

        protected override void Execute(CryptService cryptService, JToken param)
        {
            // These string casts yield null for missing or null keys rather than throwing.
            string title = (string)param["title"];
            string startPath = (string)param["startpath"];
            string filenames = (string)param["filenames"];
            string filter = (string)param["filter"];
            // The nullable cast lets a missing or null multiselect reach SelectFiles as null
            // instead of failing.
            bool? multiselect = (bool?)param["multiselect"];


            // Replaces output with the service dictionary, so earlier results are not kept.
            output = cryptService.SelectFiles(title, startPath, filenames, filter, multiselect);
        }

        public override Dictionary<string, object> GetOutput()
        {
            return output;
        }
    }
}
