/*
 * Groups role-privilege intersect records by role and turns each group into one request that
 * replaces the role's whole privilege set. Each record becomes a Privilege whose depth comes from
 * its single-bit mask. Equality compares the role and the two privilege lists, and the hash
 * ignores the order of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace CrmToOnline.InformationEntities
{
    public class RolePrivileges
    {
        public EntityReference Role { get; }

        public List<Privilege> Privileges { get; }
        
        public RolePrivileges(IEnumerable<Entity> entities)
        {
            // The input is read twice, once for privileges and once for the role, so it is
            // materialised once unless it is already an array.
            var entityArray = entities as Entity[] ?? entities.ToArray();
            Privileges = entityArray.Select(e => new Privilege(e)).ToList();
            // The role id comes from the first record that carries roleid, or is Guid.Empty when
            // none does.
            Role =
                new EntityReference("role",
                    (entityArray.FirstOrDefault(e => e.Contains("roleid"))
                        ?.GetAttributeValue<Guid>("roleid") ?? Guid.Empty));
        }

        public static IEnumerable<RolePrivileges> CreateRolePrivileges(IEnumerable<Entity> entities)
        {
            // Records without roleid are skipped, and grouping on it means every group shares one
            // role id.
            return entities.Where(s => s.Contains("roleid")).GroupBy(s => s.GetAttributeValue<Guid>("roleid")).Select(grouping => new RolePrivileges(grouping));
        }


        public ReplacePrivilegesRoleRequest ToRequest()
        {
            ReplacePrivilegesRoleRequest request = new ReplacePrivilegesRoleRequest()
            {
                RoleId = Role.Id,
                Privileges = Privileges.Select(p => new RolePrivilege(p.Depth, p.PrivilegeReference.Id)).ToArray()
            };

            return request;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RolePrivileges other)) return false;
            return other.Role.Equals(Role) && Privileges.SameElements(other.Privileges, new PrivilegeComparer());
        }

        public override int GetHashCode()
        {
            // Privilege hashes are combined with XOR, so the result does not depend on the order
            // of the list.
            return ((32833 + Role.GetHashCode()) * 5333 +
                    Privileges.Aggregate(0, (i, p) => i ^ p.GetHashCode())) * 5333;
        }

        public class Privilege
        {
            public readonly EntityReference PrivilegeReference;
            public readonly int Depth;

            public Privilege(Entity entity)
            {
                PrivilegeReference = new EntityReference("privilege", entity.GetAttributeValue<Guid>("privilegeid"));
                Depth = ConvertDepth(entity.GetAttributeValue<int>("privilegedepthmask"));
            }

            public override bool Equals(object obj)
            {
                Privilege other = obj as Privilege;
                if (other == null) return false;
                return PrivilegeReference.Equals(other.PrivilegeReference) && Depth == other.Depth;
            }

            public override int GetHashCode()
            {
                return ((23473 + (PrivilegeReference?.GetHashCode() ?? 0)) * 6949 + Depth) * 6949;
            }

            private int ConvertDepth(int depthmask)
            {
                // The mask must be a single bit, and its base-2 logarithm is the depth. Example:
                // mask 4 gives log 2 and depth 2, while mask 3 gives about 1.58 and throws.
                var log = Math.Log(depthmask, 2);
                if(log % 1 >= double.Epsilon)
                {
                    throw new InvalidOperationException("Value not splittable in whole number");
                }

                return (int)log;
            }
        }
    }

}
