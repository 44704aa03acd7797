/*
 * Employee data access: employees are listed per branch and fetched, saved, updated or deleted one
 * at a time; GetRoster returns a branch's roster entries for one date.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IEmployeeDataAccess : IDataAccess
    {
        Task<IEnumerable<Employee>> GetEmployees(string BranchId);
        Task<Employee> GetEmployee(int EmployeeId);
        Task SaveEmployee(Employee e);
        Task UpdateEmployee(Employee e);
        Task DeleteEmployee(Employee e);

        Task<IEnumerable<EmpRoster>> GetRoster(string branchId, DateTime date);
    }
}
