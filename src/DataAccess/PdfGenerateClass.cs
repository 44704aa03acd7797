/*
 * Builds an HTML patient treatment report from a Treatment and passes HTML to a PdfGenerator that
 * is given a PhantomJS folder under wwwroot. Html gathers patient details, staff name, complaint
 * and notes into a fixed table, then adds disease, medication and prescription rows only when they
 * have content. Each data value goes through Encode before it is placed in the markup. generatePdf
 * takes any HTML string and returns whatever GeneratePdf returns.
 */
using SPA_API.Models;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace SPA_API.DataAccess
{
    public class PdfGenerateClass
    {
        /// <summary>
        /// Convert.ToString turns null into an empty string, so a missing field renders as a blank
        /// cell. HtmlEncode escapes characters such as &lt; and &amp; so patient text cannot alter
        /// the table markup.
        /// </summary>
        private static string Encode(object value)
        {
            return WebUtility.HtmlEncode(Convert.ToString(value));
        }

        public string Html(Treatment treatment)
        {
            // An empty Prescriptions collection joins to an empty string, which leaves out the
            // PRESCRIPTION section further down.
            string medicine = string.Join(", ", treatment.Prescriptions.Select(x => x.DESCA));

            // This writes an empty array back onto the caller's Treatment, so the object is
            // changed by building the report.
            if (treatment.Diseases == null)
                treatment.Diseases = new string[] { };
            string disease = string.Join(", ", treatment.Diseases);
            // A null Medications list gives an empty string here instead of an exception, and the
            // MEDICATION section is then omitted.
            string medication = string.Join(", ", treatment.Medications?.Select(x => x.DESCRIPTION) ?? Enumerable.Empty<string>());

            string age = "";
            // A non-empty Age string takes priority, and DOB is used only when Age is empty.
            // DateTime.MinValue counts as an unset DOB, so if both are missing the age cell stays
            // blank.
            if (string.IsNullOrEmpty(treatment.Patient.Age) && treatment.Patient.DOB != DateTime.MinValue)
            {
                var totalDays = (DateTime.Now - treatment.Patient.DOB).TotalDays;
                // The cast applies to totalDays before dividing, so this is integer division by
                // 365-day years: 3652.9 days gives 3652 / 365 = 10.
                var year = (int)totalDays / 365;
                age = year.ToString();
            }
            else if (!string.IsNullOrEmpty(treatment.Patient.Age))
                age = treatment.Patient.Age.ToString();

            // Static markup, including the literal & in the treatment heading, is not encoded;
            // only the concatenated values are.
            string htmlString = @"
<!DOCTYPE html>
<html>
<head>
	<title></title>
</head>
<body>
	<table>
		<tbody>
<br/>
      <tr>
        <td colspan='5' style='font-size:14px;'><b>PATIENT INFORMATION</b></td><br/>
      </tr>
      <tr>
      <td colspan='1' style='font-size:12px;padding-right: 118px;'>Patient id</td>
      <td colspan='1' style='font-size:12px;'>:&nbsp; " + Encode(treatment.Patient.MOBILE) + @"</td>
     
    </tr>
      <tr>
        <td colspan='1' style='font-size:12px;'>Patient Name</td>
        <td colspan='1' style='font-size:12px;padding-right:150px;'>:&nbsp;  " + Encode(treatment.Patient.NAME) + @"</td>
        <td colspan='1'></td>
        <td colspan='1' style='font-size:12px;padding-right: 35px'>Mobile No</td>
        <td colspan='1' style='font-size:12px;'>:&nbsp;" + Encode(treatment.Patient.MOBILE) + @"</td>
       
      </tr>


      <tr>
      <td colspan='1' style='font-size:12px;'>Patient Age</td>
      <td colspan='1' style='font-size:12px;'>:&nbsp; " + Encode(age) + @"</td>
      <td colspan='1'></td>
     
    </tr>
      
      <tr>
      <td colspan='1' style='font-size:12px;'>Address</td>
      <td colspan='1' style='font-size:12px;'>:&nbsp; " + Encode(treatment.Patient.ADDRESS) + @"</td>
      <td colspan='3'></td>
    </tr>
    <tr>
      <td colspan='1' style='font-size:12px;'>Weight</td>
      <td colspan='1' style='font-size:12px;'>:&nbsp; " + Encode(treatment.Patient.Patient_Weight) + @"</td>
    
      <td colspan='3'></td>
    </tr>


  

<tr>
<td colspan='1' style='font-size:12px;'>Staff</td>
<td colspan='1' style='font-size:12px;'>:&nbsp; " + Encode(treatment.Healer.NAME) + @"</td>
<td colspan='3'></td>
</tr>
  
  
    <tr>
    <td colspan='5' style='font-size:14px;padding-top:10px;'><b>PATIENT COMPLAINT</b></td>
    </tr>
    <tr>
    <td colspan='5' style='font-size:12px;'>" + Encode(treatment.PatientComplaint) + @"</td>
    </tr>
	<br/>
    <tr>
    <td colspan='5' style='font-size:14px;padding-top:10px;'><b>PRESCRIPTION & TREATMENT</b><br/>" + Encode(treatment.TreatmentNotes) + @"</td>
    </tr>
    <br/>";
            // The joined list is encoded as a whole, so the ", " separators pass through
            // unchanged.
            if (!string.IsNullOrEmpty(disease))
            {
                htmlString += @"
    <tr>
    <td colspan='5' style='font-size:14px;padding-top:10px;'><b>DISEASE </b><br/>" + Encode(disease) + @"</td>
    </tr>";
            }
            if (!string.IsNullOrEmpty(medication))
            {
                htmlString += @"
    <tr>
    <td colspan='5' style='font-size:14px;padding-top:10px;'><b>MEDICATION </b><br/>" + Encode(medication) + @"</td>
    </tr>";

            }
            if (!string.IsNullOrEmpty(medicine))
            {
                htmlString += @"
    <tr>
    <td colspan='5' style='font-size:14px;padding-top:10px;'><b>PRESCRIPTION </b><br/>" + Encode(medicine) + @"</td>
    </tr>";
            }
            // The table and document are closed only after all the optional rows, so rows cannot
            // be added after this point.
            htmlString += @"
    </tbody>
		
	</table>
	
</body>
</html>";


            return htmlString;
        }

        public string generatePdf(string html, string directory, string orderId, string size = "A4")
        {
            // The PhantomJS folder is resolved from the process working directory, so the call
            // depends on where the process was started.
            string currentDirectory = Directory.GetCurrentDirectory();
            string phantomJsPath = Path.Combine(currentDirectory, "wwwroot", "PhantomJsRoot");
            PdfGenerator generator = new PdfGenerator(phantomJsPath);

            var returnPath = generator.GeneratePdf(html, directory, orderId, size);
            return returnPath;

        }
    }
}
