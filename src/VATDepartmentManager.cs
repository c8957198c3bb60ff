/*
 * Maps VAT percentages to printer VAT groups and departments, and programs free registers on the
 * device when no match exists. Two dictionaries cache what has been read or written: VAT percent
 * to group, and group to department. UpdateCachePurgingOldValue keeps each one-to-one, which lets
 * GetVatPercent invert them with Single. GetOrSetDepartment first resolves the group through
 * GetOrSetVATGroup, then finds a department for it, scanning the device only on a cache miss. On
 * failure it uses the nearest cached rate, and as a last resort group 0 or department 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TCPOS.Debug;
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III
{
    class VATDepartmentManager
    {
        #region private members
        #region constants

        /// <summary>
        /// Prefix of department descriptions written here. GetDepartmentDescription(0) gives "Dep.
        /// VAT 0%", the text that marks a programmable department as free.
        /// </summary>
        protected const string DepartmentPrefix = "Dep. VAT ";
        protected const int NumDepartments = 100;
        /// <summary>
        /// VAT groups from 10 upward are never counted as free, so only groups 1 to 9 can be
        /// programmed.
        /// </summary>
        protected const int ReservedVATGroupsFirstIndex = 10;

        #endregion
        #region variables

        /// <summary>
        /// VATDepartmentizer sets this to true when the printer has no IP address.
        /// </summary>
        protected bool TrustCaches = false;
        protected VATDepartmentCommands MyDevice = null;

        /// <summary>
        /// Number of departments reserved to be used as VAT departments
        /// </summary>
        public int NumberOfProgrammableDepartments = 10;


        /// <summary>
        /// Cache of VAT groups with
        /// respect to their associated value of VAT%
        /// </summary>
        protected Dictionary<decimal, int> VATGroupsByVATPercent = new Dictionary<decimal, int>();

        /// <summary>
        /// Cache of departments with
        /// respect to their associated value of VAT group
        /// </summary>
        protected Dictionary<int, int> DepartmentsByVATGroup = new Dictionary<int, int>();

        #endregion
        #endregion

        #region public methods
        public VATDepartmentManager(VATDepartmentCommands myDevice, bool trustCaches, int numOfProgrammableDepartments)
        {
            MyDevice = myDevice;
            TrustCaches = trustCaches;
            this.NumberOfProgrammableDepartments = numOfProgrammableDepartments;
        }
        /// <summary>
        /// Only empties the caches and sends nothing to the device, so the next lookups rescan it.
        /// </summary>
        public void ResetDeviceProgrammableRegisters()
        {
            ClearCaches();
        }
        public void NewTransaction()
        {
            if (!TrustCaches)
            {
            }
        }

        public int GetOrSetVATGroup(decimal requestedVATPercent)
        {
            // 0% maps to group 0 without a device query. Other rates use the cache, with -1
            // marking a miss.
            int vatGroup = requestedVATPercent == 0 ? 0 : (VATGroupsByVATPercent.ContainsKey(requestedVATPercent) ? VATGroupsByVATPercent[requestedVATPercent] : -1);

            if (vatGroup < 0)
            {
                try
                {
                    //examine all vatgroups looking for one with the needed vat%, also collecting all unused groups
                    int i;
                    decimal groupPercent = decimal.MinValue;
                    List<int> unusedIndexes = new List<int>();
                    // Example: requesting 10% with groups 1=22%, 2=0% and 3=4% reads and caches
                    // every group, collecting 2 and any other 0% groups below 10 as free. The
                    // first free one, 2, is then programmed to 10% and cached.
                    for (i = 1; i < FiscalDevice.MyInstance.NumberOfVATGroups; i++)
                    {
                        groupPercent = MyDevice.GetVATGroupPercent(i);
                        UpdateCachedVATPercentGroup(groupPercent, i);

                        if (groupPercent == requestedVATPercent)
                        {
                            //found the right vat group, exiting!
                            break;
                        }
                        else if (i > 0 && i < ReservedVATGroupsFirstIndex && groupPercent == 0)
                        {
                            //cache list of free group indexes
                            unusedIndexes.Add(i);
                        }
                    }

                    // groupPercent holds the last group read, so it equals the request only when
                    // the loop broke on a match. If no group was read it stays decimal.MinValue,
                    // and programming follows.
                    if (groupPercent == requestedVATPercent)
                    {
                        //found
                        vatGroup = i;
                    }
                    else
                    {
                        //not found
                        vatGroup = GetProgrammableVATGroupIndex(unusedIndexes, requestedVATPercent);
                        // The cache is updated only after SetVATGroup returns, so a failed write
                        // leaves it unchanged.
                        MyDevice.SetVATGroup(vatGroup, requestedVATPercent);
                        UpdateCachedVATPercentGroup(requestedVATPercent, vatGroup);
                    }
                }
                catch (Exception ex)
                {
                    FiscalDevice.MyInstance.Utils.Log("Could not get VAT register for " + requestedVATPercent + "%", ex);
                    // Also reached when no group is free, because GetProgrammableVATGroupIndex
                    // throws; e.g. with 4% and 22% cached, a request for 5% takes the 4% group.
                    vatGroup = GetClosestVATGroup(requestedVATPercent);
                }
            }

            if (vatGroup < 0)
            {
                vatGroup = 0;
                Trace.Log("Could not obtain from fiscal device any VAT group set to " + requestedVATPercent + "%: defaulting to VAT group = " + vatGroup);
            }

            return vatGroup;
        }

        public int GetOrSetDepartment(decimal requestedVATPercent)
        {
            int departmentNumber = 1;
            
            // Without isTR every rate goes to department 1, and nothing is programmed or cached.
            if (!FiscalDevice.MyInstance.isTR)
            {
                departmentNumber = 1;
                return departmentNumber;
            }
            int vatGroup = GetOrSetVATGroup(requestedVATPercent);
            departmentNumber = DepartmentsByVATGroup.ContainsKey(vatGroup) ? DepartmentsByVATGroup[vatGroup] : -1;

            if (departmentNumber < 0)
            {
                try
                {
                    //examine all programmable departments looking for one with the right vat group
                    //also collecting all unused departments
                    List<int> unusedIndexes = new List<int>();
                    int departmentVATGroup = int.MinValue;
                    // A programmable department counts as free when its description starts with
                    // this text.
                    string unprogrammedDepartment = GetDepartmentDescription(0);
                    
                    // Only the last NumberOfProgrammableDepartments departments are scanned, e.g.
                    // 90 to 99 when that number is 10.
                    for (departmentNumber = FirstProgrammableDepartment; departmentNumber < NumDepartments; departmentNumber++)
                    {
                        string departmentDescription;
                        decimal unitPrice1;
                        decimal unitPrice2;
                        decimal unitPrice3;
                        bool isSingleItemReceipt;
                        decimal priceLimit;
                        int printGroup;
                        int productGroup;
                        string invoiceUnitOfMeasure;
                        MyDevice.GetDepartment(departmentNumber,
                            out departmentDescription,
                            out unitPrice1,
                            out unitPrice2,
                            out unitPrice3,
                            out isSingleItemReceipt,
                            out departmentVATGroup,
                            out priceLimit,
                            out printGroup,
                            out productGroup,
                            out invoiceUnitOfMeasure);
                        UpdateCachedVATDepartment(departmentVATGroup, departmentNumber);

                        if (departmentVATGroup == vatGroup)
                        {
                            //found, exiting loop
                            break;
                        }
                        else if (departmentDescription.IndexOf(unprogrammedDepartment) == 0 && departmentNumber >= FirstProgrammableDepartment)
                        {
                            //Cache list of free departments
                            unusedIndexes.Add(departmentNumber);
                        }
                    }

                    // If the loop broke, departmentNumber is the matching department. Otherwise
                    // the first free department gets the VAT group, a description such as "Dep.
                    // VAT 22%", and zero prices and limits.
                    if (departmentVATGroup != vatGroup)
                    {
                        //not found
                        departmentNumber = GetProgrammableDepartmentIndex(unusedIndexes);
                        MyDevice.SetDepartment(
                            departmentNumber, GetDepartmentDescription(requestedVATPercent),
                            0, 0, 0, false,
                            vatGroup, 0, 0, 0, null);
                        UpdateCachedVATDepartment(vatGroup, departmentNumber);
                    }
                }
                catch (Exception ex)
                {
                    FiscalDevice.MyInstance.Utils.Log("Could not query or set department", ex);
                    // Reached when no department is free or a device call fails; it falls back to
                    // a department already cached for the nearest rate.
                    departmentNumber = GetClosestDepartment(requestedVATPercent);
                }
            }

            // Covers a -1 from GetClosestDepartment, which happens when no cached rate has a
            // department.
            if (departmentNumber <= 0)
            {
                departmentNumber = 1;
                Trace.Log("Could not obtain from fiscal device any department assigned to VAT = " + requestedVATPercent + "%; Defaulting to department " + departmentNumber);
            }

            return departmentNumber;
        }

        public decimal GetVatPercent(int departmentNumber)
        {
            decimal vat;
            try
            {
                // Both lookups run backwards over the caches. Single works because
                // UpdateCachePurgingOldValue keeps values unique, and any missing entry becomes an
                // ApplicationException.
                var vatGroup = DepartmentsByVATGroup.Single(depVat => depVat.Value == departmentNumber).Key;
                vat = VATGroupsByVATPercent.Single(grpPerc => grpPerc.Value == vatGroup).Key;
            }
            catch
            {
                throw new ApplicationException(string.Format("Department {0} is not currently programmed on TR", departmentNumber));
            }
            return vat;
        }
        #endregion

        #region private/protected methods

        protected string GetDepartmentDescription(decimal VATPercent)
        {
            return DepartmentPrefix + VATPercent + "%";
        }


        protected int GetClosestVATGroup(decimal requestedVATPercent)
        {
            int chosenVAT = -1;

            // Starting at decimal.MaxValue lets the first cached rate replace it. Ties keep the
            // earlier key, and an empty cache returns -1; e.g. with {22, 10, 4} cached, a request
            // for 5 picks 4.
            decimal closestVATPercent = decimal.MaxValue;
            foreach (decimal vatPercent in VATGroupsByVATPercent.Keys)
            {
                if (Math.Abs(vatPercent - requestedVATPercent) < Math.Abs(closestVATPercent - requestedVATPercent))
                {
                    closestVATPercent = vatPercent;
                    chosenVAT = VATGroupsByVATPercent[vatPercent];
                }
            }

            if (chosenVAT >= 0)
            {
                Trace.Log("Adopting VAT% = " + closestVATPercent + " instead of " + requestedVATPercent + "%");
            }

            return chosenVAT;
        }

        protected int GetClosestDepartment(decimal requestedVATPercent)
        {
            int chosenDepartmentId = -1;

            decimal closestVATPercent = decimal.MaxValue;
            foreach (decimal VATPercent in VATGroupsByVATPercent.Keys)
            {
                int vatGroup = VATGroupsByVATPercent[VATPercent];

                // A rate counts only if its group already has a cached department.
                if (Math.Abs(VATPercent - requestedVATPercent) < Math.Abs(closestVATPercent - requestedVATPercent)
                    && DepartmentsByVATGroup.ContainsKey(vatGroup))
                {
                    closestVATPercent = VATPercent;
                    chosenDepartmentId = DepartmentsByVATGroup[vatGroup];
                }
            }

            if (chosenDepartmentId >= 0)
            {
                Trace.Log("Adopted department " + chosenDepartmentId + " having VAT% = " + closestVATPercent + " instead of " + requestedVATPercent + "%");
            }

            return chosenDepartmentId;
        }

        protected int GetProgrammableDepartmentIndex(List<int> availableIndexes)
        {
            int chosenIndex = -1;

            if (availableIndexes != null && availableIndexes.Count > 0)
            {
                // Takes the first free index and removes it from the list; an empty or null list
                // throws, which GetOrSetDepartment catches.
                chosenIndex = availableIndexes[0];
                availableIndexes.Remove(chosenIndex);
            }

            if (chosenIndex < 0)
            {
                throw new ApplicationException("Could not program department register on fiscal device");
            }

            return chosenIndex;
        }

        protected int FirstProgrammableDepartment
        {
            get { return NumDepartments - NumberOfProgrammableDepartments; }
        }

        protected int GetProgrammableVATGroupIndex(List<int> unusedIndexes, decimal VATPercent)
        {
            int chosenIndex = -1;

            // 0% needs no register and maps to group 0; GetOrSetVATGroup returns group 0 for 0%
            // before calling this.
            if (VATPercent == 0)
            {
                chosenIndex = 0;
            }
            else
            {
                foreach (int index in unusedIndexes)
                {
                    if (index != 0) //vat group 0: has no percent, cannot be chosen
                    {
                        chosenIndex = index;
                        // Breaking right after Remove matters, because continuing a foreach over a
                        // modified list would throw InvalidOperationException.
                        unusedIndexes.Remove(chosenIndex);
                        break;
                    }
                }
            }

            if (chosenIndex < 0)
            {
                throw new ApplicationException("No more available VAT registers");
            }

            return chosenIndex;
        }

        /// <summary>
        /// Resets the programmable VAT groups to 0%
        /// </summary>
        protected void ResetProgrammableVATGroups()
        {
            // Stops below both the device's group count and the reserved index, so at most groups
            // 1 to 9 are reset.
            for (int i = 1; i < FiscalDevice.MyInstance.NumberOfVATGroups && i < ReservedVATGroupsFirstIndex; i++)
            {
                MyDevice.SetVATGroup(i, 0);
            }
        }

        /// <summary>
        /// Resets the programmable departments to the unprogrammed description
        /// </summary>
        protected void ResetProgrammableDepartments()
        {
            for (int i = FirstProgrammableDepartment; i < NumDepartments; i++)
            {
                // Each programmable department gets the free-marker description "Dep. VAT 0%" with
                // group 0 and zero prices, which the scan in GetOrSetDepartment then counts as
                // free.
                MyDevice.SetDepartment(
                    i, GetDepartmentDescription(0),
                    0, 0, 0, false,
                    0, 0, 0, 0, null
                    );
            }
        }

        /// <summary>
        /// Interface towards VATGroupsByVATPercent
        /// </summary>
        protected void UpdateCachedVATPercentGroup(decimal myVATPercent, int myVATGroupIndex)
        {
            UpdateCachePurgingOldValue<decimal>(VATGroupsByVATPercent, myVATPercent, myVATGroupIndex);
        }

        /// <summary>
        /// Interface towards DepartmentsByVATGroup
        /// </summary>
        protected void UpdateCachedVATDepartment(int myVATIndex, int myDepartmentIndex)
        {
            UpdateCachePurgingOldValue<int>(DepartmentsByVATGroup, myVATIndex, myDepartmentIndex);
        }

        /// <summary>
        /// Stores the value for the key, removing any other key already mapped to the same value
        /// </summary>
        private void UpdateCachePurgingOldValue<T>(Dictionary<T, int> myDictionary, T myKey, int myValue)
        {
            // Purges only when another key already holds this value; e.g. with {0%: 2}, storing
            // 10% for group 2 removes the 0% entry first, so each group stays under one rate.
            if (myDictionary.ContainsValue(myValue) && (!myDictionary.ContainsKey(myKey) || myDictionary[myKey] != myValue))
            { 
                //found a VATPercent that corresponds to a VATGroup, but only has a different value!
                T keyToRemove = myKey;
                foreach (T key in myDictionary.Keys)  //seek out the VAT% that was assigned to this VAT group 
                {
                    if (myDictionary[key] == myValue)
                    {
                        keyToRemove = key;
                        break;
                    }
                }
                myDictionary.Remove(keyToRemove);  //remove the old, obsolete correspondence from VATPercent
            }
            
            //Normal case on cache population
            myDictionary[myKey] = myValue;
        }

        /// <summary>
        /// Both caches are cleared together, so no department stays linked to a group whose rate is
        /// gone.
        /// </summary>
        protected void ClearCaches()
        {
            VATGroupsByVATPercent.Clear();
            DepartmentsByVATGroup.Clear();
        }

        #endregion
    }
}
