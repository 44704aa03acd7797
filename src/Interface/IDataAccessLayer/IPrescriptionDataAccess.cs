/*
 * Prescription data access contract: one record by int id or the whole list, plus save, update and
 * delete, on top of the shared IDataAccess members.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IPrescriptionDataAccess : IDataAccess
    {
        Task<Prescription> GetPrescription(int id);
        Task<IEnumerable<Prescription>> GetPrescriptionList();
        Task SavePrescription(Prescription e);
        Task UpdatePrescription(Prescription e);
        Task DeletePrescription(Prescription e);
    }
}
