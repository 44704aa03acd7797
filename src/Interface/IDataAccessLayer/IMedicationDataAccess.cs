/*
 * Medication data access contract: one record by int id or the whole list, plus save, update and
 * delete, on top of the shared IDataAccess members.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IMedicationDataAccess : IDataAccess
    {
        Task<Medication> GetMedication(int MedicationId);
        Task<IEnumerable<Medication>> GetMedicationList();
        Task SaveMedication(Medication e);
        Task UpdateMedication(Medication e);
        Task DeleteMedication(Medication e);
    }
}
