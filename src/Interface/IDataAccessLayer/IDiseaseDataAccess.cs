/*
 * Disease data access contract: fetch one by int id, list all, and save, update or delete a
 * record, plus the shared IDataAccess members.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IDiseaseDataAccess : IDataAccess
    {
        Task<Disease> GetDisease(int id);
        Task<IEnumerable<Disease>> GetDiseaseList();
        Task SaveDisease(Disease e);
        Task UpdateDisease(Disease e);
        Task DeleteDisease(Disease e);
    }
}
