#include <algorithm>
#include <vector>
using namespace std;

vector<vector<int>> threeSum(vector<int> nums) {
    sort(nums.begin(), nums.end());
    vector<vector<int>> triplets;
    for (size_t i = 0; i + 2 < nums.size(); ++i) {
        if (i > 0 && nums[i] == nums[i - 1]) continue; // same first value, same triplets
        size_t left = i + 1, right = nums.size() - 1;
        while (left < right) {
            long long sum = (long long)nums[i] + nums[left] + nums[right];
            if (sum < 0) ++left;       // too small: a larger left value
            else if (sum > 0) --right; // too large: a smaller right value
            else {
                triplets.push_back({nums[i], nums[left], nums[right]});
                while (left < right && nums[left] == nums[left + 1]) ++left;
                while (left < right && nums[right] == nums[right - 1]) --right;
                ++left;
                --right;
            }
        }
    }
    return triplets;
}
