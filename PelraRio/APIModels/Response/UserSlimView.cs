/*
 * Reduced user view with Id, name, email and remarks assigned from a Users entity; a null user, or
 * the parameterless constructor used for Id-only stubs, leaves the other fields null.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class UserSlimView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string? Email { get; set; }
        public string? Remarks { get; set; }
        public UserSlimView()
        {
        }
        public UserSlimView(Users user)
        {
            if (user is null)
            {
                return;
            }
            this.Id = user.Id;
            this.Name = user.Name;
            this.Email = user.Email;
            this.Remarks = user.Remarks;
        
        }
        
    }
}
